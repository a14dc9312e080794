/*
 * Builds the settings screen as a scrollable column of cards and wires each control straight to
 * AppSettings, ProManager, the thumbnail cache or the platform bridge. The constructor stores its
 * collaborators and calls Build once. Build clears the stack and recreates every card, so it can
 * run again whenever ProManager.Changed fires while the view is loaded. A language change is saved
 * to AppSettings and then handed to the setLanguage callback. The prompt callback asks for text
 * and passes the entered string to a continuation.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Photoport.Engine;
using Photoport.Services;

namespace Photoport.Pages;

/// <summary>
/// The Settings sub-view — a scrollable column of grouped cards: Pro (free vs. unlocked, upgrade /
/// restore / manage), language, default-transfer behaviour, the default-app shortcut, the thumbnail
/// cache, and privacy & version.
/// </summary>
public sealed class SettingsView : ContentView
{
    private readonly IHost _host;
    private readonly ThumbCache _thumbs;
    private readonly Action<string> _setLanguage;
    private readonly Action<string, Action<string>> _prompt;
    private readonly VerticalStackLayout _stack;
    /// <summary>
    /// Kept as a field, so the count survives rebuilds by Build; it resets only when the seventh
    /// tap opens the prompt.
    /// </summary>
    private int _versionTaps;

    public SettingsView(IHost host, ThumbCache thumbs, Action<string> setLanguage, Action<string, Action<string>> prompt)
    {
        _host = host; _thumbs = thumbs; _setLanguage = setLanguage; _prompt = prompt;
        BackgroundColor = Theme.Bg;
        // The 760 cap keeps cards from stretching across wide windows, while the ScrollView
        // padding still applies around them.
        _stack = new VerticalStackLayout { Spacing = 16, MaximumWidthRequest = 760 };
        Content = new ScrollView { Content = _stack, Padding = new Thickness(26, 22, 26, 30) };
        Build();
        // Rebuild when the entitlement flips (e.g. after a purchase elsewhere).
        Loaded += (_, _) => { ProManager.Changed -= Build; ProManager.Changed += Build; };
        // ProManager.Changed is static, so detaching here stops it from holding this view and
        // rebuilding it while off screen.
        Unloaded += (_, _) => ProManager.Changed -= Build;
    }

    private void Build()
    {
        // Every card is recreated from scratch, so handlers from earlier builds leave with their
        // discarded controls, and values such as the picker selection are re-read from
        // AppSettings.
        _stack.Children.Clear();
        _stack.Add(Ui.PageTitle(L.T("NAV_SETTINGS")));

        // ── More features (Pro) ──────────────────────────────────────────────
        var pro = new VerticalStackLayout { Spacing = 10 };
        var proTitle = new HorizontalStackLayout { Spacing = 10 };
        proTitle.Add(Ui.SectionTitle(L.T("PRO_TITLE")));
        var proState = Ui.Text(ProManager.IsPro ? L.T("PRO_STATE_ACTIVE") : L.T("PRO_STATE_FREE"), 13,
            ProManager.IsPro ? Theme.Success : Theme.TextDim, FontAttributes.Bold);
        proState.VerticalTextAlignment = TextAlignment.Center;
        proTitle.Add(proState);
        pro.Add(proTitle);
        pro.Add(Ui.Caption(ProManager.IsPro ? L.T("PRO_ACTIVE_SUB") : L.F("PRO_FREE_SUB", 5)));
        var proActions = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        if (!ProManager.IsPro)
        {
            var get = Ui.Primary("Settings_GetPro", L.T("GET_PRO"), Glyphs.Star, 38);
            get.Clicked += (_, _) => _host.ShowPro(new ProRequest(""));
            get.Margin = new Thickness(0, 0, 8, 8); proActions.Add(get);
        }
        var restore = Ui.Secondary("Settings_Restore", L.T("RESTORE_PURCHASE"), Glyphs.Refresh, 38);
        restore.Margin = new Thickness(0, 0, 8, 8);
        restore.Clicked += async (_, _) =>
        {
            var ok = await ProManager.RestoreAsync();
            // Only the boolean result of RestoreAsync chooses between the restored and not-found
            // toasts.
            _host.Toast(ok ? L.T("PRO_RESTORED") : L.T("PRO_NOT_FOUND"));
        };
        proActions.Add(restore);
        var manage = Ui.Subtle("Settings_Manage", L.T("MANAGE_SUBSCRIPTION"), Glyphs.Link, 38);
        manage.Margin = new Thickness(0, 0, 8, 8);
        manage.Clicked += (_, _) => PlatformBridge.Current.OpenUri("https://account.microsoft.com/services");
        proActions.Add(manage);
        pro.Add(proActions);
        _stack.Add(Ui.Card(pro, 18, null, 14));

        // ── Language ─────────────────────────────────────────────────────────
        var lang = new VerticalStackLayout { Spacing = 10 };
        lang.Add(Ui.SectionTitle(L.T("LANGUAGE")));
        // Index 0 is the empty code, meaning follow the system language, and the rest line up with
        // L.Languages, so codes and names share positions; with L.Languages as ["de","fr"], codes
        // is ["","de","fr"] and picking index 2 stores "fr".
        var codes = new List<string> { "" }; codes.AddRange(L.Languages);
        var names = codes.Select(c => c == "" ? L.T("LANGUAGE_SYSTEM") : L.NativeName(c)).ToList();
        // If AppSettings.UiLanguage is not in codes, IndexOf gives -1 and Math.Max falls back to
        // index 0, the system entry.
        var picker = new Picker
        {
            AutomationId = "Settings_Language", ItemsSource = names,
            SelectedIndex = Math.Max(0, codes.IndexOf(AppSettings.UiLanguage)),
            TextColor = Theme.Text, BackgroundColor = Theme.Surface2,
            MaximumWidthRequest = 360, HorizontalOptions = LayoutOptions.Start,
        };
        SemanticProperties.SetDescription(picker, L.T("LANGUAGE"));
        picker.SelectedIndexChanged += (_, _) =>
        {
            // SelectedIndex can be -1 when nothing is selected, which would otherwise throw on the
            // list lookup.
            if (picker.SelectedIndex < 0) return;
            var code = codes[picker.SelectedIndex];
            // Re-selecting the current language does nothing, so setLanguage only runs on a real
            // change.
            if (code == AppSettings.UiLanguage) return;
            // Saved first, so AppSettings already holds the new code when setLanguage runs.
            AppSettings.UiLanguage = code;
            _setLanguage(code);
        };
        lang.Add(picker);
        _stack.Add(Ui.Card(lang, 18, null, 14));

        // ── Behaviour ────────────────────────────────────────────────────────
        var behavior = new VerticalStackLayout { Spacing = 8 };
        behavior.Add(Ui.SectionTitle(L.T("BEHAVIOR")));
        var (openRow, openSw) = Ui.SwitchRow("Settings_OpenWhenDone", L.T("OPEN_WHEN_DONE"), L.T("OPEN_WHEN_DONE_SUB"), AppSettings.OpenFolderWhenDone);
        // Each switch writes through to AppSettings on every toggle; there is no separate save
        // step.
        openSw.Toggled += (_, e) => AppSettings.OpenFolderWhenDone = e.Value;
        behavior.Add(openRow);
        var (recRow, recSw) = Ui.SwitchRow("Settings_LibRecursive", L.T("INCLUDE_SUBFOLDERS"), L.T("LIB_RECURSIVE_SUB"), AppSettings.LibraryRecursive);
        recSw.Toggled += (_, e) => AppSettings.LibraryRecursive = e.Value;
        behavior.Add(recRow);
        _stack.Add(Ui.Card(behavior, 18, null, 14));

        // ── Default app ──────────────────────────────────────────────────────
        var defApp = new VerticalStackLayout { Spacing = 10 };
        defApp.Add(Ui.SectionTitle(L.T("DEFAULT_APP")));
        defApp.Add(Ui.Caption(L.T("DEFAULT_APP_SUB")));
        var open = Ui.Secondary("Settings_DefaultApp", L.T("DEFAULT_APP_OPEN"), Glyphs.Settings, 38);
        open.HorizontalOptions = LayoutOptions.Start;
        // Opens the system default-apps page through the ms-settings URI scheme; associations are
        // not changed here.
        open.Clicked += (_, _) => PlatformBridge.Current.OpenUri("ms-settings:defaultapps");
        defApp.Add(open);
        _stack.Add(Ui.Card(defApp, 18, null, 14));

        // ── Cache ────────────────────────────────────────────────────────────
        var cache = new VerticalStackLayout { Spacing = 10 };
        cache.Add(Ui.SectionTitle(L.T("THUMB_CACHE")));
        var size = Ui.Caption(L.T("CALCULATING"));
        cache.Add(size);
        var clear = Ui.Secondary("Settings_ClearCache", L.T("CLEAR_CACHE"), Glyphs.Delete, 38);
        clear.HorizontalOptions = LayoutOptions.Start;
        clear.Clicked += async (_, _) =>
        {
            // Clear runs on a worker thread and the await resumes on the UI context, so the label
            // is set directly and shows zero bytes instead of being measured again.
            await Task.Run(_thumbs.Clear);
            size.Text = L.F("THUMB_CACHE_SIZE", Fmt.Bytes(0));
            _host.Toast(L.T("CACHE_CLEARED"));
        };
        cache.Add(clear);
        // Measuring runs off the UI thread while the label reads CALCULATING. ContinueWith runs on
        // a pool thread, so the update is sent back with BeginInvokeOnMainThread. A faulted or
        // cancelled measure leaves CALCULATING in place.
        Task.Run(_thumbs.SizeBytes).ContinueWith(t =>
        {
            if (t.Status == TaskStatus.RanToCompletion)
                MainThread.BeginInvokeOnMainThread(() => size.Text = L.F("THUMB_CACHE_SIZE", Fmt.Bytes(t.Result)));
        });
        _stack.Add(Ui.Card(cache, 18, null, 14));

        // ── Privacy & version ────────────────────────────────────────────────
        var about = new VerticalStackLayout { Spacing = 10 };
        about.Add(Ui.SectionTitle(L.T("ABOUT")));
        about.Add(Ui.Text(L.T("PRIVACY_TEXT"), 14, Theme.Text));
        var policy = Ui.Subtle("Settings_Privacy", L.T("PRIVACY_POLICY"), Glyphs.Shield, 34);
        policy.HorizontalOptions = LayoutOptions.Start;
        policy.Clicked += (_, _) => PlatformBridge.Current.OpenUri("https://vendor.example/legal/privacy.html#app-heicimageconverterviewer");
        about.Add(policy);
        about.Add(Ui.Text(L.T("LICENSES"), 14, Theme.Text, FontAttributes.Bold));
        about.Add(Ui.Caption(L.T("LICENSES_TEXT")));
        var version = Ui.Subtle("Settings_Version", L.F("VERSION", AppVersion()), null, 30);
        version.FontSize = 13; version.Padding = new Thickness(0);
        version.HorizontalOptions = LayoutOptions.Start;
        version.Clicked += (_, _) =>
        {
            // Taps one through six only count; the seventh resets the counter and asks for a code
            // through the prompt callback.
            if (++_versionTaps < 7) return;
            _versionTaps = 0;
            // A code accepted by ReviewUnlock.TryUnlock shows the active toast; a rejected code
            // shows nothing.
            _prompt(L.T("REVIEW_CODE"), code => { if (ReviewUnlock.TryUnlock(code)) _host.Toast(L.T("PRO_ACTIVE")); });
        };
        about.Add(version);
        _stack.Add(Ui.Card(about, 18, null, 14));
    }

    private static string AppVersion()
    {
        // Any exception while reading the version falls back to the fixed "1.0", so the version
        // button can still be built.
        try { return AppInfo.Current.VersionString; } catch { return "1.0"; }
    }
}
