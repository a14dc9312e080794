/*
 * Provides two small dialogs built on OverlayBase. ConfirmView's Open stores a message, a button
 * label and a callback; the confirm button hides the dialog and then runs the callback, while
 * cancel only hides it. PromptView's Open clears the entry, stores a callback, shows the card and
 * focuses the entry. Both the OK button and Enter submit, passing the entered text to the callback
 * after closing. Each dialog keeps only the callback from its latest Open.
 */
using Photoport.Services;
using Image = Microsoft.Maui.Controls.Image;
using Switch = Microsoft.Maui.Controls.Switch;

namespace Photoport.Pages;

/// <summary>Confirmation dialog.</summary>
public sealed class ConfirmView : OverlayBase
{
    readonly Label _message;
    readonly Button _yes, _no;
    Action? _onYes;

    public ConfirmView() : this(new VerticalStackLayout()) { }
    ConfirmView(VerticalStackLayout s) : base(s, 440)
    {
        s.Spacing = 18;
        s.Padding = new Thickness(26, 24);
        _message = Ui.Text("", 16, Theme.Text);
        _yes = Ui.Primary("Confirm_Yes", "", height: 40);
        // The callback is copied before Close, so the one stored at click time runs even if it
        // reopens this dialog with a new callback.
        _yes.Clicked += (_, _) => { var cb = _onYes; Close(); cb?.Invoke(); };
        _no = Ui.Secondary("Confirm_No", L.T("CANCEL"), height: 40);
        _no.Clicked += (_, _) => Close();
        var row = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
        row.Add(_no); row.Add(_yes);
        s.Add(_message);
        s.Add(row);
    }

    public void Open(string message, string yesText, Action onYes)
    {
        _message.Text = message;
        _yes.Text = yesText;
        _onYes = onYes;
        Show();
    }
}

/// <summary>Dialog that asks for a single line of text.</summary>
public sealed class PromptView : OverlayBase
{
    readonly Label _title;
    readonly Entry _entry;
    Action<string>? _onOk;

    public PromptView() : this(new VerticalStackLayout()) { }
    PromptView(VerticalStackLayout s) : base(s, 420)
    {
        s.Spacing = 14;
        s.Padding = new Thickness(26, 24);
        _title = Ui.Text("", 16, Theme.Text, FontAttributes.Bold);
        _entry = new Entry { AutomationId = "Prompt_Entry", FontSize = 15, TextColor = Theme.Text, BackgroundColor = Theme.Surface2 };
        var ok = Ui.Primary("Prompt_Ok", L.T("OK"), height: 38);
        ok.Clicked += (_, _) => Submit();
        // Pressing Enter in the entry submits the same way as the OK button.
        _entry.Completed += (_, _) => Submit();
        var cancel = Ui.Secondary("Prompt_Cancel", L.T("CANCEL"), height: 38);
        cancel.Clicked += (_, _) => Close();
        var row = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
        row.Add(cancel); row.Add(ok);
        s.Add(_title);
        s.Add(_entry);
        s.Add(row);
    }

    void Submit()
    {
        var cb = _onOk;
        // A null entry text becomes an empty string, so the callback always receives a non-null
        // value.
        string value = _entry.Text ?? "";
        Close();
        cb?.Invoke(value);
    }

    public void Open(string title, Action<string> onOk)
    {
        _title.Text = title;
        // Clearing the entry keeps text from an earlier prompt from appearing.
        _entry.Text = "";
        _onOk = onOk;
        Show();
        // Focus is deferred by 200 ms so it is set after Show has started rather than during it.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => _entry.Focus());
    }
}
