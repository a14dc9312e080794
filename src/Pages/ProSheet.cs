/*
 * Shows the Pro upgrade sheet: a benefit list, a purchase button, a licence-key entry, a status
 * line and an optional alternative action. Open takes a ProRequest, fills in the reason and
 * alternative text, clears the status and busy state, refreshes the price caption, shows the card
 * and then focuses the purchase button. Purchase and restore go through ProManager behind a shared
 * _busy flag, and activation goes through ProManager.ActivateKey. Every successful path shows a
 * status message and closes the sheet after 1.2 seconds. The subscription to ProManager.Changed
 * lasts only while the sheet is loaded.
 */
using Photoport.Services;

namespace Photoport.Pages;

/// <summary>
/// The modal that opens when a Pro feature is requested: benefit list, the purchase button and
/// licence-key activation.
/// </summary>
public sealed class ProSheet : OverlayBase
{
    /// <summary>
    /// Holds the request from the latest Open; the alternative button reads its callback when
    /// clicked.
    /// </summary>
    private ProRequest _req = new("", []); // empty until Open() sets it
    readonly Label _reason, _status, _yearlyPrice, _monthlyPrice;
    readonly Button _yearly, _monthly, _restore, _alternative, _close;
    readonly Entry _keyEntry;
    readonly Button _activate;
    readonly Label _keyLabel;
    /// <summary>
    /// Set while a purchase or restore is awaited; it blocks new ones and suppresses the Pro-active
    /// message.
    /// </summary>
    bool _busy;

    public ProSheet() : this(new VerticalStackLayout()) { }
    /// <summary>
    /// Each benefit row places a check glyph in an auto-sized column beside text in a star column,
    /// so long benefit text wraps without pushing the glyph.
    /// </summary>
    ProSheet(VerticalStackLayout s) : base(s, 560)
    {
        s.Spacing = 14;
        s.Padding = new Thickness(28, 26, 28, 22);

        var icon = new Border
        {
            WidthRequest = 50, HeightRequest = 50, StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 25 },
            HorizontalOptions = LayoutOptions.Start,
            Content = Ui.Glyph(Glyphs.StarFill, 21, Theme.OnAccent),
        };
        icon.SetDynamicResource(BackgroundColorProperty, "AccentColor");

        var title = Ui.Text(L.T("PRO_TITLE"), 23, Theme.Text, FontAttributes.Bold);
        title.AutomationId = "Pro_Title";
        _reason = Ui.Text("", 15, Theme.Accent);
        _reason.AutomationId = "Pro_Reason";
        var benefits = new VerticalStackLayout { Spacing = 9, Margin = new Thickness(0, 2) };
        foreach (var key in new[] { "PRO_F1", "PRO_F2", "PRO_F3", "PRO_F4", "PRO_F5", "PRO_F6" })
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
            var bullet = Ui.Glyph(Glyphs.Check, 13, Theme.Accent);
            bullet.VerticalOptions = LayoutOptions.Start;
            bullet.Margin = new Thickness(0, 3, 0, 0);
            row.Add(bullet, 0, 0);
            row.Add(Ui.Text(L.T(key), 14, Theme.Text), 1, 0);
            benefits.Add(row);
        }

        _yearly = Ui.Primary("Pro_Yearly", L.T("PRO_YEARLY"), Glyphs.Star, height: 48);
        _yearly.HorizontalOptions = LayoutOptions.Fill;
        _yearly.Clicked += async (_, _) => await BuyAsync(true);
        _yearlyPrice = Ui.Caption(""); _yearlyPrice.HorizontalTextAlignment = TextAlignment.Center;
        _monthly = Ui.Secondary("Pro_Monthly", L.T("PRO_MONTHLY"), height: 44);
        _monthly.HorizontalOptions = LayoutOptions.Fill;
        _monthly.Clicked += async (_, _) => await BuyAsync(false);
        _monthlyPrice = Ui.Caption(""); _monthlyPrice.HorizontalTextAlignment = TextAlignment.Center;
        var renewal = Ui.Caption(L.T("PRO_RENEWAL"));
        renewal.HorizontalTextAlignment = TextAlignment.Center;

        _status = Ui.Text("", 14, Theme.Text);
        _status.AutomationId = "Pro_Status";
        _status.IsVisible = false;
        _alternative = Ui.Secondary("Pro_Alternative", "", height: 40);
        _alternative.HorizontalOptions = LayoutOptions.Fill;
        // The callback is taken before Close, so the sheet is already hidden when the alternative
        // action runs.
        _alternative.Clicked += (_, _) => { var a = _req.Alternative; Close(); a?.Invoke(); };
        _restore = Ui.Subtle("Pro_Restore", L.T("RESTORE_PURCHASE"), Glyphs.Refresh);
        _restore.Clicked += async (_, _) => await RestoreAsync();
        _close = Ui.Subtle("Pro_Close", L.T("NOT_NOW"));
        _close.Clicked += (_, _) => Close();
        // The yearly button is relabelled as the web purchase, and the monthly option, its price,
        // the renewal note and the restore link are hidden, though their handlers stay attached.
        _yearly.Text = L.T("PRO_BUY_WEB");
        _monthly.IsVisible = _monthlyPrice.IsVisible = renewal.IsVisible = _restore.IsVisible = false;

        _keyLabel = Ui.Caption(L.T("PRO_KEY_TITLE"));
        _keyEntry = new Entry { Placeholder = L.T("PRO_KEY_PLACEHOLDER"), FontSize = 14, AutomationId = "Pro_Key", IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        _activate = Ui.Secondary("Pro_Activate", L.T("PRO_KEY_ACTIVATE"), height: 40);
        _activate.HorizontalOptions = LayoutOptions.Fill;
        _activate.Clicked += (_, _) =>
        {
            // A failed key leaves the status in the normal text colour, and the sheet stays open
            // so the key can be retyped.
            bool ok = ProManager.ActivateKey(_keyEntry.Text);
            _status.Text = L.T(ok ? "PRO_KEY_OK" : "PRO_KEY_BAD");
            _status.TextColor = ok ? Theme.Success : Theme.Text;
            _status.IsVisible = true;
            // The delay keeps the confirmation on screen briefly before the sheet closes.
            if (ok) Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1.2), Close);
        };

        var footLinks = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
        footLinks.Add(_restore); footLinks.Add(_close);

        s.Add(icon);
        s.Add(title);
        s.Add(_reason);
        s.Add(benefits);
        s.Add(_yearly);
        s.Add(_yearlyPrice);
        s.Add(_monthly);
        s.Add(_monthlyPrice);
        s.Add(renewal);
        s.Add(_keyLabel);
        s.Add(_keyEntry);
        s.Add(_activate);
        s.Add(_status);
        s.Add(_alternative);
        s.Add(footLinks);

        // Removing before adding keeps a single subscription if Loaded fires more than once;
        // Unloaded detaches it so the handler does not outlive the view.
        Loaded += (_, _) => { ProManager.Changed -= UpdatePrices; ProManager.Changed += UpdatePrices; };
        Unloaded += (_, _) => ProManager.Changed -= UpdatePrices;
    }

    public void Open(ProRequest req)
    {
        _req = req;
        // An empty reason key hides the reason line; otherwise the key is formatted with the
        // request arguments.
        _reason.Text = string.IsNullOrEmpty(req.ReasonKey) ? "" : L.F(req.ReasonKey, req.Args);
        _reason.IsVisible = !string.IsNullOrEmpty(req.ReasonKey);
        // The button appears only when there is both a callback and a label key; the text is set
        // whenever a key exists.
        _alternative.IsVisible = req.Alternative != null && req.AlternativeKey != null;
        if (req.AlternativeKey != null) _alternative.Text = L.F(req.AlternativeKey, req.AlternativeArgs);
        _status.IsVisible = false;
        // Clears any busy state left from an earlier session so the buttons start enabled.
        SetBusy(false);
        UpdatePrices();
        Show();
        // Focus is deferred by 200 ms rather than set while the sheet is still being shown.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => _yearly.Focus());
    }

    void UpdatePrices()
    {
        _yearlyPrice.Text = L.T("PRO_WEB_PRICE");
        _monthlyPrice.IsVisible = false;
        // The Pro-active notice only appears when the sheet is visible and no purchase or restore
        // is in flight. During a purchase or restore, the result message written after the await
        // takes precedence.
        if (ProManager.IsPro && IsVisible && !_busy)
        {
            _status.Text = L.T("PRO_ACTIVE");
            _status.IsVisible = true;
        }
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        // Key activation is not gated by the busy flag and stays enabled.
        _yearly.IsEnabled = _monthly.IsEnabled = _restore.IsEnabled = !busy;
    }

    async Task BuyAsync(bool yearly)
    {
        // Ignores clicks that arrive while an earlier purchase or restore is still awaited.
        if (_busy) return;
        SetBusy(true);
        var (ok, message) = await ProManager.PurchaseAsync(yearly);
        SetBusy(false);
        _status.Text = message;
        _status.TextColor = ok ? Theme.Success : Theme.Text;
        // An empty message leaves the status line hidden, even on success.
        _status.IsVisible = !string.IsNullOrEmpty(message);
        if (ok) Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1.2), Close);
    }

    async Task RestoreAsync()
    {
        if (_busy) return;
        SetBusy(true);
        bool ok = await ProManager.RestoreAsync();
        SetBusy(false);
        // Restore reports through fixed strings rather than a message from ProManager.
        _status.Text = L.T(ok ? "PRO_RESTORED" : "PRO_NOT_FOUND");
        _status.TextColor = ok ? Theme.Success : Theme.Text;
        _status.IsVisible = true;
        if (ok) Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1.2), Close);
    }
}
