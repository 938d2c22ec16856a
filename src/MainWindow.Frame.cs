using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CareDesk;

/// <summary>
/// The window's frame: the sidebar, the limited-mode bar, the trial banner, the status bar and the
/// pages, the shared building blocks every page uses, and the --shot, --live-test and --run-health starts.
/// </summary>
public partial class MainWindow
{
    readonly Engine eng = new();
    string current = "";
    readonly Dictionary<string, FrameworkElement> pages = new();
    readonly HashSet<string> loaded = new();
    readonly Dictionary<string, Border> nav = new();
    readonly List<Button> maintButtons = new();
    readonly ConsolePanel repairConsole = new(), updateConsole = new();
    readonly List<(CheckBox CheckBox, string Id, string Title, double Bytes, int Files)> cleanRows = new();
    readonly List<(CheckBox Box, string Name, string Id, string Current, string Available)> updateRows = new();
    readonly List<string[]> updateFound = new();
    List<Prog> progs = new();
    List<TrackerScan> privScans = new();
    Tool[] allTools;
    readonly RadioButton[] modeChoice = new RadioButton[3];
    // The self-test's lines, written to the shot folder at the end of a --shot run.
    readonly StringBuilder log = new();

    /// <summary>The folder CareDesk.exe runs from.</summary>
    string AppRoot => System.IO.Path.GetDirectoryName(App.ExePath)!;

    public MainWindow(string? shot, bool runHealth, string? liveTest, string? liveDest)
    {
        // Both capture modes set shotDir, so cards appear without their reveal animation.
        shotDir = shot ?? liveDest;
        liveSpec = liveTest;
        Title = "CareDesk";
        Width = 1280; Height = 860; MinWidth = 1000; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.R("Bg");

        var host = new Grid();
        pages["home"] = BuildHome();
        pages["health"] = BuildHealth();
        pages["clean"] = BuildClean();
        pages["startup"] = BuildStartup();
        pages["repair"] = BuildRepair();
        pages["updates"] = BuildUpdates();
        pages["privacy"] = BuildPrivacy();
        pages["space"] = BuildSpace();
        pages["uninstall"] = BuildUninstall();
        pages["toolbox"] = BuildToolbox();
        pages["settings"] = BuildSettings();
        pages["help"] = BuildHelp();
        pages["locked"] = BuildLocked();
        foreach (var p in pages.Values) { p.Visibility = Visibility.Collapsed; host.Children.Add(p); }

        var main = new DockPanel();
        if (!Engine.IsAdmin) { var bar = AdminBar(); DockPanel.SetDock(bar, Dock.Top); main.Children.Add(bar); }
        if (!Licence.IsLicensed) { var banner = BuildTrialBanner(); DockPanel.SetDock(banner, Dock.Top); main.Children.Add(banner); }
        var status = StatusBar();
        DockPanel.SetDock(status, Dock.Bottom);
        main.Children.Add(status);
        main.Children.Add(host);

        // The Grid carries the background too: --shot pictures render the window's Content, not the Window.
        var root = new Grid { Background = Ui.R("Bg"), LayoutTransform = new ScaleTransform(Theme.Scale, Theme.Scale) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(224) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(Sidebar());
        Grid.SetColumn(main, 1);
        root.Children.Add(main);
        Content = root;

        Show("home");
        Loaded += async (_, _) =>
        {
            if (liveSpec != null) await RunLiveTests(liveSpec, liveDest!);
            else if (shotDir != null) await Capture();
            else if (runHealth)
            {
                Show("health");
                // Pressing the page's own button runs the check with its spinner and error handling.
                healthBtn.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        };
    }

    FrameworkElement Sidebar()
    {
        var items = new (string name, string label, string glyph)[]
        {
            ("home", "Home", "\uE80F"), ("health", "Health check", "\uE95E"), ("clean", "Clean-up", "\uE74D"),
            ("startup", "Start-up", "\uE7E8"), ("repair", "Repair tools", "\uE90F"), ("updates", "App updates", "\uE777"),
            ("privacy", "Privacy", "\uE72E"), ("space", "Disk space", "\uEDA2"), ("uninstall", "Uninstaller", "\uE71D"),
            ("toolbox", "Toolbox", "\uEC7A"), ("settings", "Settings", "\uE713"), ("help", "Help", "\uE897"),
        };
        var stack = new StackPanel { Margin = new Thickness(14, 22, 14, 14) };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 24) };
        brand.Children.Add(new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(9), Background = Ui.Grad(Theme.Current.A, Theme.Current.B, 45) });
        var name = Ui.T("CareDesk", 19, "Text", true);
        name.Margin = new Thickness(12, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(name);
        stack.Children.Add(brand);
        foreach (var (page, label, glyph) in items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Ui.Icon(glyph, 16, "Muted"));
            var text = Ui.T(label, 14, "Text");
            text.Margin = new Thickness(14, 0, 0, 0);
            row.Children.Add(text);
            var item = new Border
            {
                Child = row, Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Focusable = true, FocusVisualStyle = Ui.St("FocusRing")
            };
            System.Windows.Automation.AutomationProperties.SetName(item, label);
            item.MouseLeftButtonUp += (_, _) => Show(page);
            // Enter and Space open the page too, so the sidebar works from the keyboard.
            item.KeyDown += (_, k) => { if (k.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space) { k.Handled = true; Show(page); } };
            nav[page] = item;
            stack.Children.Add(item);
        }
        return new Border { Background = Ui.R("Card"), BorderBrush = Ui.R("Line"), BorderThickness = new Thickness(0, 0, 1, 0), Child = stack };
    }

    // Shown while CareDesk runs without administrator rights; the "Needs full access" dialogs send people here.
    FrameworkElement AdminBar()
    {
        var bar = new DockPanel();
        var restart = Ui.Btn("Restart with full access", "Ghost", () => { if (App.RelaunchElevated()) Application.Current.Shutdown(); });
        restart.MinHeight = 32; restart.Padding = new Thickness(14, 4, 14, 4);
        DockPanel.SetDock(restart, Dock.Right);
        bar.Children.Add(restart);
        var text = Ui.T("Limited mode: crash records, drive health, temperatures and the repair tools need administrator rights.", 13, "Amber");
        text.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(text);
        return new Border { Background = Ui.R("CardAlt"), BorderBrush = Ui.R("Amber"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(32, 6, 32, 6), Child = bar };
    }

    FrameworkElement StatusBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        statusSpin = new Spinner(14) { Visibility = Visibility.Collapsed };
        readyDot = new Ellipse { Width = 8, Height = 8, Fill = Ui.R("Green"), VerticalAlignment = VerticalAlignment.Center };
        statusText = new TextBlock { Text = "Ready", FontSize = 13, Foreground = Ui.R("Muted"), Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        row.Children.Add(statusSpin);
        row.Children.Add(readyDot);
        row.Children.Add(statusText);
        return new Border { Background = Ui.R("Card"), BorderBrush = Ui.R("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(18, 7, 18, 7), Child = row };
    }

    /// <summary>
    /// Shows one page and hides the rest. A restricted page shows the locked page instead once the
    /// trial is over without a licence. The first time a page is shown it loads itself.
    /// </summary>
    void Show(string name)
    {
        bool gated = Restricted.Contains(name) && (forceGate || !Licence.IsLicensed && Licence.TrialDaysLeft <= 0);
        string shown = gated ? "locked" : name;
        foreach (var (key, page) in pages) page.Visibility = key == shown ? Visibility.Visible : Visibility.Collapsed;
        current = name;
        foreach (var (key, item) in nav) item.Background = key == name ? Ui.R("CardAlt") : Brushes.Transparent;
        // A locked page is not loaded, so it loads when it is first shown unlocked.
        if (gated) return;
        if (name == "home") RefreshHome();
        if (!loaded.Add(name)) return;
        switch (name)
        {
            case "clean": Safe(() => Work("Measuring what can be cleaned...", ScanClean)); break;
            case "startup": Safe(() => Work("Reading what starts with Windows...", async () => { await LoadStartup(); LoadProcesses(); })); break;
            case "uninstall": Safe(() => Work("Reading the list of installed programs...", LoadPrograms)); break;
            case "settings": Safe(RefreshMode); break;
            case "health": RenderHealth(); RefreshHistory(); break;
        }
    }

    /// <summary>
    /// Runs a job with the status bar showing the spinner and the label, and "Ready" once no job is
    /// left. An exception passes on to the caller.
    /// </summary>
    async Task Work(string label, Func<Task> f)
    {
        busy++;
        statusSpin.Visibility = Visibility.Visible;
        readyDot.Visibility = Visibility.Collapsed;
        statusText.Text = label;
        try { await f(); }
        finally
        {
            if (--busy == 0)
            {
                statusSpin.Visibility = Visibility.Collapsed;
                readyDot.Visibility = Visibility.Visible;
                statusText.Text = "Ready";
            }
        }
    }

    /// <summary>Runs a job from a click; a failure is logged and explained instead of ending the program.</summary>
    async void Safe(Func<Task> f)
    {
        try { await f(); }
        catch (Exception e)
        {
            Log.Write("ERROR: " + e);
            Dialog.Info(this, "That did not work", "Something went wrong, so it was not finished. The details have been written to the activity log.", new[] { e.Message });
        }
    }

    /// <summary>
    /// A button that runs a job: while it runs the button shows a spinner and busyText and can't
    /// start it again. The idle label is kept in Tag. IsEnabled is left to the page's own code.
    /// </summary>
    Button ABtn(string text, string styleKey, string busyText, Func<Task> f)
    {
        Button b = null!;
        bool running = false;
        b = Ui.Btn(text, styleKey, () => Safe(async () =>
        {
            if (running) return;
            running = true;
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new Spinner(14, "Text"));
            content.Children.Add(new TextBlock { Text = busyText, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            b.Content = content;
            try { await Work(busyText, f); }
            finally { running = false; b.Content = b.Tag; }
        }));
        b.Tag = text;
        return b;
    }

    /// <summary>A page: the title with its buttons beside it, the description, then the body, in a ScrollViewer.</summary>
    ScrollViewer Page(string title, string desc, out StackPanel body, params UIElement[] buttons)
    {
        var stack = new StackPanel { Margin = new Thickness(32, 26, 32, 32) };
        var head = new DockPanel();
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var b in buttons)
        {
            if (b is FrameworkElement f) f.Margin = new Thickness(10, 0, 0, 0);
            right.Children.Add(b);
        }
        DockPanel.SetDock(right, Dock.Right);
        head.Children.Add(right);
        head.Children.Add(Ui.T(title, 28, "Text", true));
        stack.Children.Add(head);
        var d = Ui.T(desc, 14, "Muted");
        d.Margin = new Thickness(0, 6, 0, 22);
        d.MaxWidth = 820;
        d.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(d);
        body = new StackPanel();
        stack.Children.Add(body);
        return new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>A heading between cards.</summary>
    FrameworkElement Section(string title)
    {
        var t = Ui.T(title, 14, "Muted", true);
        t.Margin = new Thickness(2, 18, 0, 10);
        return t;
    }

    /// <summary>A quiet card for "nothing to show yet" messages.</summary>
    FrameworkElement Empty(string text)
    {
        var card = Ui.Card(Ui.T(text, 14, "Muted"), 22);
        card.Background = Ui.R("CardAlt");
        return card;
    }

    /// <summary>
    /// True when the engine's browser-state answer says that browser runs with no window. A default
    /// element (nothing was asked) or a browser it does not name gives false.
    /// </summary>
    static bool BrowserHidden(JsonElement state, string browser) =>
        state.ValueKind == JsonValueKind.Object && state.TryGetProperty(browser, out var b)
        && b.GetProperty("running").GetBoolean() && b.GetProperty("windows").GetInt32() == 0;

    // --shot: a picture of every page, then the self-test, whose result goes beside the pictures.
    async Task Capture()
    {
        Directory.CreateDirectory(shotDir);
        foreach (var name in pages.Keys.ToList())
        {
            Show(name);
            await SnapTo(shotDir, name);
        }
        await Prove("tracker removal and notification edit", () => Task.Run(Privacy.SelfTest));
        File.WriteAllText(System.IO.Path.Combine(shotDir, "self-test.txt"), log.ToString());
        Close();
    }
}
