// The headless start's commands: what a user does with the window, typed one a line. `screen` prints
// what the window shows as indented text; the others click, type, toggle, choose, slide, open
// context-menu items, press keys, drop files, hand over files and resize, each returning once the UI
// thread and the work it started are idle.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Photoport.Services;

namespace Photoport.Headless;

/// <summary>
/// Runs the headless app from standard input: Main starts the host, prints the first screen and the
/// help, then passes each non-blank line to Commands.Run until "quit" or the end of input. Run
/// splits off the verb and runs it on the UI thread through host.Ui.Invoke, except "size". An
/// exception becomes "error: " plus its inner message. Run then waits up to five minutes for the UI
/// to go idle. Controls are looked up among the visible views by AutomationId; buttons can also be
/// found by their text. Views for items-view entries are built once from the item template and kept
/// in a weak table, so "screen" and a later tap reach the same view.
/// </summary>
public static class Program
{
    public const string Help =
        "Commands: screen | tap ID [N] | type ID TEXT | toggle ID | choose ID N | slide ID V | menu ID ITEM |\n" +
        "          key [Ctrl+][Shift+][Alt+]KEY | drop PATH... | open PATH... | size W H | quit";

    public static int Main(string[] args)
    {
        var host = HeadlessHost.Start(HeadlessHost.DefaultRoot, args);
        var commands = new Commands(host);
        Console.WriteLine(commands.Run("screen"));
        Console.WriteLine(Help);
        while (Console.ReadLine() is { } line)
        {
            if (line.Trim() == "quit") break;
            if (line.Trim().Length == 0) continue;
            Console.WriteLine(commands.Run(line));
        }
        return 0;
    }
}

public sealed class Commands(HeadlessHost host)
{
    // Views built for CollectionView items, kept so a tap reaches the same tile it printed.
    readonly ConditionalWeakTable<object, View> _itemViews = new();

    /// <summary>Runs one command line and returns what it prints.</summary>
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        var verb = parts[0].ToLowerInvariant();
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        string result;
        try
        {
            result = verb switch
            {
                "screen" => host.Ui.Invoke(Screen),
                "size" => Size(rest),
                _ => host.Ui.Invoke(() => Act(verb, rest)),
            };
        }
        catch (Exception e) { result = "error: " + (e.InnerException ?? e).Message; }
        host.Ui.WaitIdle(TimeSpan.FromMinutes(5));
        return result;
    }

    string Size(string rest)
    {
        var wh = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        host.Resize(double.Parse(wh[0], CultureInfo.InvariantCulture), double.Parse(wh[1], CultureInfo.InvariantCulture));
        return "ok";
    }

    string Act(string verb, string rest)
    {
        var (id, arg) = Split(rest);
        switch (verb)
        {
            case "tap":
            {
                var index = int.TryParse(arg, out var n) ? n - 1 : 0;
                var button = Find<Button>(b => b.AutomationId == id || b.Text == id).ElementAtOrDefault(index)
                    ?? throw new InvalidOperationException($"no visible button {id}");
                if (!button.IsEnabled) return $"{id} is disabled";
                ((IButtonController)button).SendClicked();
                return "ok";
            }
            case "type":
            {
                var entry = One<Entry>(id);
                ((IView)entry).IsFocused = true;
                entry.Text = arg;
                entry.SendCompleted();
                ((IView)entry).IsFocused = false;
                return "ok";
            }
            case "toggle":
            {
                var sw = One<Switch>(id);
                sw.IsToggled = !sw.IsToggled;
                return sw.IsToggled ? "on" : "off";
            }
            case "choose":
                One<Picker>(id).SelectedIndex = int.Parse(arg, CultureInfo.InvariantCulture);
                return "ok";
            case "slide":
            {
                var slider = One<Slider>(id);
                slider.Value = double.Parse(arg, CultureInfo.InvariantCulture);
                ((ISlider)slider).DragCompleted();
                return "ok";
            }
            case "menu":
            {
                // The element carrying the context menu: its AutomationId, or a text shown inside it.
                var owner = Visible(host.Page).FirstOrDefault(v => FlyoutBase.GetContextFlyout(v) is not null
                    && (v.AutomationId == id || Visible(v).OfType<Label>().Any(l => l.Text == id)))
                    ?? throw new InvalidOperationException($"no context menu on {id}");
                var item = ((MenuFlyout)FlyoutBase.GetContextFlyout(owner)).OfType<MenuFlyoutItem>().FirstOrDefault(i => i.Text == arg)
                    ?? throw new InvalidOperationException($"no menu item {arg}");
                ((IMenuItemController)item).Activate();
                return "ok";
            }
            case "key":
            {
                var keys = rest.Split('+');
                var key = keys[^1];
                bool Has(string m) => keys[..^1].Any(k => k.Equals(m, StringComparison.OrdinalIgnoreCase));
                var e = new HotkeyEventArgs(key, Has("Ctrl"), Has("Shift"), Has("Alt"), false, false);
                host.Bridge.RaiseKey(e);
                return e.Handled ? "handled" : "not handled";
            }
            case "drop":
                host.Bridge.Drop(Paths(rest));
                return "ok";
            case "open":
                PlatformBridge.HandOver(Paths(rest));
                return "ok";
            default:
                return Program.Help;
        }
    }

    static (string id, string arg) Split(string rest)
    {
        var p = rest.Split(' ', 2);
        return (p[0], p.Length > 1 ? p[1] : "");
    }

    static List<string> Paths(string rest) =>
        rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFullPath).ToList();

    T One<T>(string id) where T : View =>
        Find<T>(v => v.AutomationId == id).FirstOrDefault() ?? throw new InvalidOperationException($"no visible {typeof(T).Name} {id}");

    IEnumerable<T> Find<T>(Func<T, bool> match) where T : View => Visible(host.Page).OfType<T>().Where(match);

    /// <summary>Every visible view below the root, in reading order; overlays come last, as drawn.</summary>
    IEnumerable<View> Visible(Element root)
    {
        foreach (var child in Children(root))
        {
            if (!child.IsVisible) continue;
            yield return child;
            foreach (var v in Visible(child)) yield return v;
        }
    }

    IEnumerable<View> Children(Element e) => e switch
    {
        ItemsView items => (items.ItemsSource?.Cast<object>() ?? []).Select(item => ItemView(items, item)),
        _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<View>(),
    };

    View ItemView(ItemsView items, object item)
    {
        if (!_itemViews.TryGetValue(item, out var view))
        {
            view = (View)items.ItemTemplate.CreateContent();
            view.BindingContext = item;
            _itemViews.Add(item, view);
        }
        return view;
    }

    string Screen()
    {
        var sb = new StringBuilder();
        Print(host.Page, 0, sb);
        return sb.ToString().TrimEnd();
    }

    void Print(Element e, int depth, StringBuilder sb)
    {
        foreach (var v in Children(e))
        {
            if (!v.IsVisible) continue;
            var text = Describe(v);
            if (text is not null) sb.Append(' ', depth * 2).AppendLine(text);
            // List items and overlays indent what they hold.
            bool nest = v.Parent is null || v is Pages.OverlayBase;
            Print(v, depth + (nest ? 1 : 0), sb);
        }
    }

    static string? Describe(View v)
    {
        string Id() => string.IsNullOrEmpty(v.AutomationId) ? "" : $"#{v.AutomationId} ";
        switch (v)
        {
            case Button b:
            {
                var text = b.FontFamily == Pages.Ui.IconFont || string.IsNullOrEmpty(b.Text)
                    ? SemanticProperties.GetDescription(b) : b.Text;
                return $"[{Id()}{text}]{(b.IsEnabled ? "" : " (disabled)")}";
            }
            case Label l when l.FontFamily != Pages.Ui.IconFont && !string.IsNullOrEmpty(l.Text):
                return $"{Id()}\"{l.Text}\"";
            case Entry en:
                return $"<{Id()}{en.Text}>{(string.IsNullOrEmpty(en.Text) && en.Placeholder is { } hint ? $" ({hint})" : "")}{(en.IsEnabled ? "" : " (disabled)")}";
            case Switch s:
                return $"{Id()}switch {(s.IsToggled ? "on" : "off")}";
            case Picker p:
                return $"{Id()}picker: {(p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : "-")} ({p.Items.Count} choices)";
            case Slider s:
                return $"{Id()}slider {s.Value.ToString("0.##", CultureInfo.InvariantCulture)}";
            case ProgressBar pb:
                return $"{Id()}progress {pb.Progress:P0}";
            case ActivityIndicator ai when ai.IsRunning:
                return $"{Id()}(busy)";
            case Image img when img.Source is FileImageSource f:
                return $"{Id()}image {f.File}";
            default:
                return null;
        }
    }
}
