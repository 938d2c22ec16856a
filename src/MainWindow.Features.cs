/*
 * Builds the extra Settings sections, the trial banner and the locked page, and handles licence
 * entry, the update check, screenshots and self-test logging. Theme tiles share a captured
 * `chosen` name, which the Apply button reads when it saves preferences, relaunches and shuts
 * down. `licenceText` and `trialBanner` are fields set while building, and later read by
 * `RefreshLicence` and `EnterKey`. `EnterKey` is reached from Settings, the banner and the locked
 * page. On success it refreshes the text, hides the banner and re-shows the current page.
 * `CheckAppUpdate` reads an address from a file beside the executable or from an environment
 * variable, then compares the first line it fetches with the assembly version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CareDesk;

// Settings extras (theme chooser, licence, updates), the trial banner, the locked page, the
// update check, and the pictures and self-test of a --shot or --live-test run.
public partial class MainWindow
{
    /// <summary>
    /// Appends three cards (appearance, licence, updates) to the given panel. It also sets
    /// `licenceText`, so `RefreshLicence` only has text to update after this has run.
    /// </summary>
    private void AddSettingsExtras(StackPanel body)
    {
        body.Children.Add(Section("Appearance"));
        var app = new StackPanel();
        app.Children.Add(Ui.T("Colour scheme", 14, "Text", true));
        var schemeHint = Ui.T("Seven dark schemes and three light ones. Click one, then press Apply.", 13, "Muted");
        schemeHint.Margin = new Thickness(0, 3, 0, 12);
        app.Children.Add(schemeHint);
        // Starts as the scheme in use, so that tile is highlighted first. Clicks overwrite it, and
        // the Apply lambda reads whatever value it holds when pressed.
        var chosen = Theme.Current.Name;
        var grid = new WrapPanel();
        var tiles = new List<(Border Tile, Palette P)>();
        foreach (var p in Theme.All)
        {
            var column = new StackPanel { Width = 112 };
            // A postcard: the scheme's gradient, then its background with the card colour inside
            // it so you see the actual three-layer structure, then the name.
            var show = new Grid { Height = 48 };
            show.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new LinearGradientBrush(Ui.C(p.A), Ui.C(p.B), 0)
            });
            show.Children.Add(new Border
            {
                Width = 40, Height = 24, CornerRadius = new CornerRadius(5),
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Ui.C(p.Light ? "#F3F6FB" : "#0B1220")),
                BorderBrush = new SolidColorBrush(Ui.C(p.Light ? "#D5DDE8" : "#2A3A52")),
                BorderThickness = new Thickness(1)
            });
            column.Children.Add(show);
            column.Children.Add(new TextBlock { Text = p.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.R("Text"), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
            column.Children.Add(new TextBlock { Text = p.Light ? "light" : "dark", FontSize = 11, Foreground = Ui.R("Muted"), HorizontalAlignment = HorizontalAlignment.Center });
            var card = new Border
            {
                Padding = new Thickness(9), Margin = new Thickness(0, 0, 10, 10), CornerRadius = new CornerRadius(12),
                Background = Ui.R("CardAlt"), Cursor = System.Windows.Input.Cursors.Hand,
                Child = column, Focusable = true, FocusVisualStyle = Ui.St("FocusRing")
            };
            System.Windows.Automation.AutomationProperties.SetName(card, p.Name + " colour scheme, " + (p.Light ? "light" : "dark"));
            card.MouseLeftButtonUp += (_, _) => { chosen = p.Name; Highlight(); };
            // Enter and Space do the same as a click, so the focusable tile can be chosen from the
            // keyboard.
            card.KeyDown += (_, k) => { if (k.Key == System.Windows.Input.Key.Enter || k.Key == System.Windows.Input.Key.Space) { k.Handled = true; chosen = p.Name; Highlight(); } };
            tiles.Add((card, p));
            grid.Children.Add(card);
        }
        // Highlight the one that's in use right now.
        void Highlight()
        {
            // Redraws every tile on each change, giving the chosen one a 2-pixel blue border and
            // all others a 1-pixel line border. At most one tile stands out, as long as scheme
            // names are distinct.
            foreach (var (t, tp) in tiles)
            {
                t.BorderBrush = Ui.R(tp.Name == chosen ? "Blue" : "Line");
                t.BorderThickness = new Thickness(tp.Name == chosen ? 2 : 1);
            }
        }
        Highlight();

        app.Children.Add(grid);
        var size = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 14) };
        var sizes = new[] { ("Normal", 1.0), ("Large", 1.15), ("Larger", 1.30) };
        // A size is pre-checked when its factor lies within 0.01 of the saved scale. For example,
        // a scale of 1.15 checks "Large", while 1.2 matches none.
        var sizeBtns = sizes.Select(z => Radio("size", z.Item1, Math.Abs(Theme.Scale - z.Item2) < .01)).ToList();
        // When no factor matched, such as a scale of 1.2, "Normal" is checked so one option is
        // always selected.
        if (!sizeBtns.Any(x => x.IsChecked ?? false)) sizeBtns[0].IsChecked = true;
        foreach (var x in sizeBtns) size.Children.Add(x);
        var sizeHeading = Ui.T("Text and button size", 14, "Text", true);
        sizeHeading.Margin = new Thickness(0, 6, 0, 0);
        app.Children.Add(sizeHeading);
        app.Children.Add(size);
        var apply = Ui.Btn("Apply and restart CareDesk", "Ghost", () =>
        {
            // A `picked` value of -1, meaning nothing is checked, falls back to the first size
            // (1.0).
            var picked = sizeBtns.FindIndex(x => x.IsChecked == true);
            Theme.SavePreferences(chosen, sizes[picked < 0 ? 0 : picked].Item2);
            // Preferences are saved before the new instance is launched and this one is shut down,
            // so the restarted app reads the new scheme and size.
            Launcher.RunCareDesk(AppRoot, "");
            Application.Current.Shutdown();
        });
        apply.HorizontalAlignment = HorizontalAlignment.Left;
        app.Children.Add(apply);
        body.Children.Add(Ui.Card(app, 20));

        body.Children.Add(Section("Licence"));
        var licence = new StackPanel();
        // This is kept in a field so `RefreshLicence` can rewrite it after a key is activated.
        licenceText = Ui.T("", 14, "Text", false);
        licence.Children.Add(licenceText);
        var enter = Ui.Btn("Enter a licence key...", "Ghost", EnterKey);
        enter.HorizontalAlignment = HorizontalAlignment.Left;
        enter.Margin = new Thickness(0, 12, 0, 0);
        licence.Children.Add(enter);
        body.Children.Add(Ui.Card(licence, 20));
        RefreshLicence();

        body.Children.Add(Section("CareDesk updates"));
        var updates = new StackPanel();
        updates.Children.Add(Ui.T("See whether a newer version of CareDesk is available. CareDesk never updates itself without asking.", 14, "Muted"));
        var checkApp = ABtn("Check for a new version", "Ghost", "Checking...", CheckAppUpdate);
        checkApp.HorizontalAlignment = HorizontalAlignment.Left;
        checkApp.Margin = new Thickness(0, 12, 0, 0);
        updates.Children.Add(checkApp);
        body.Children.Add(Ui.Card(updates, 20));
    }

    private void RefreshLicence()
    {
        // Does nothing if the Settings page has not been built yet.
        if (licenceText == null) return;
        licenceText.Text = Licence.StatusText +
            (Licence.IsLicensed ? "  Key: " + Licence.SavedKey
                                : "  Without a key, the health check keeps working after the trial; the other tools are switched off.");
        // Green means licensed, normal text means trial days remain, and amber means the trial is
        // over with no key.
        licenceText.Foreground = Ui.R(Licence.IsLicensed ? "Green" : Licence.TrialDaysLeft > 0 ? "Text" : "Amber");
    }

    private void EnterKey()
    {
        var key = Dialog.Ask(this, "Enter your licence key", "Type or paste the key exactly as it was sent to you. It looks like XXXX-XXXX-XXXX-XXXX-XXXX-XXXX. The key is checked on this PC; nothing is sent over the internet.", "Activate");
        // A null answer means the dialog was dismissed, so nothing is tried.
        if (key == null) return;
        if (Licence.Activate(key))
        {
            RefreshLicence();
            Dialog.Info(this, "Thank you", "The licence key was accepted. Every part of CareDesk is unlocked on this PC.");
            // The banner exists only if `BuildTrialBanner` ran. Its day count is fixed when it is
            // built, so it is hidden rather than updated.
            if (trialBanner != null) trialBanner.Visibility = System.Windows.Visibility.Collapsed;
            // A page that showed the locked page opens now.
            Show(current);
        }
        else Dialog.Info(this, "That key was not accepted", "Check for a mistyped character and try again. The letters I, L, O and U are never used in keys; the digits 0 and 1 are.");
    }

    /// <summary>Shows how long the trial has left, with a way to enter a licence key.</summary>
    private FrameworkElement BuildTrialBanner()
    {
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = Ui.T(Licence.TrialDaysLeft > 0
            ? $"Free trial: {Licence.TrialDaysLeft} day(s) left. Enter a licence key to keep every tool after the trial."
            : "The free trial has ended. The health check still works; enter a licence key to unlock the other tools.", 13, "Text");
        text.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(text);
        var btn = Ui.Btn("Enter licence key", "Ghost", EnterKey);
        btn.Margin = new Thickness(16, 0, 0, 0);
        btn.MinHeight = 34;
        btn.Padding = new Thickness(14, 5, 14, 5);
        Grid.SetColumn(btn, 1);
        bar.Children.Add(btn);
        // Stored in `trialBanner` so `EnterKey` can collapse it once a key is accepted.
        return trialBanner = new Border
        {
            Background = Ui.R("CardAlt"), BorderBrush = Ui.R("Blue"),
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(32, 8, 32, 8),
            Child = bar
        };
    }

    /// <summary>What shows instead of a tool once the trial or a licence is needed.</summary>
    private FrameworkElement BuildLocked()
    {
        // `Page` returns the outer element and hands back, through `body`, the panel the card goes
        // into.
        var outer = Page("Trial ended", "This tool is part of the full version of CareDesk.", out var body);
        var card = new StackPanel();
        card.Children.Add(Ui.T("The 14-day free trial has finished", 18, "Text", true));
        var lockedText = Ui.T("Home, the health check, Settings and Help keep working. To carry on using clean-up, repair tools, app updates, the disk space map, the uninstaller and the toolbox, enter a licence key.", 14, "Muted");
        lockedText.Margin = new Thickness(0, 8, 0, 14);
        card.Children.Add(lockedText);
        var enter = Ui.Btn("Enter a licence key...", "Primary", EnterKey);
        enter.HorizontalAlignment = HorizontalAlignment.Left;
        card.Children.Add(enter);
        body.Children.Add(Ui.Card(card, 24));
        return outer;
    }

    /// <summary>Looks at an internet address you supply for a newer version number. Nothing is sent.</summary>
    private async Task CheckAppUpdate()
    {
        string address = "";
        try
        {
            var pointer = Path.Combine(Path.GetDirectoryName(App.ExePath)!, "update-address.txt");
            // Uses the first trimmed line starting with "http", in any case. Read errors leave the
            // address empty.
            if (File.Exists(pointer)) address = File.ReadAllLines(pointer).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        catch { }
        // A set environment variable takes priority over the file.
        address = Environment.GetEnvironmentVariable("CAREDESK_UPDATE_URL") ?? address;
        var mine = typeof(MainWindow).Assembly.GetName().Version!;
        if (address == "")
        {
            Dialog.Info(this, "No update address set",
                $"This is CareDesk {mine.Major}.{mine.Minor}. This copy has not been told where to look for new versions yet, so it cannot check.");
            return;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Lines are trimmed (which also drops the carriage return of CRLF text) and blank ones
            // removed. So `lines[0]` is the first non-blank line of the response.
            var lines = (await http.GetStringAsync(address)).Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
            if (lines.Length == 0 || !Version.TryParse(lines[0], out var latest))
            { Dialog.Info(this, "Could not check", "The update address did not return a version number."); return; }
            if (latest <= mine) { Dialog.Info(this, "You are up to date", $"CareDesk {mine.Major}.{mine.Minor} is the newest version."); return; }
            // The second non-blank line is taken as the download page only if it starts with
            // "http". Up to eight further lines are passed to the dialog.
            var page = lines.Length > 1 && lines[1].StartsWith("http", StringComparison.OrdinalIgnoreCase) ? lines[1] : "";
            // The browser opens only when a page address exists and the dialog returns true.
            // Without an address, the button reads OK and nothing opens.
            if (Dialog.Confirm(this, $"CareDesk {latest.Major}.{latest.Minor} is available", "You have " + mine.Major + "." + mine.Minor + "." + (page == "" ? "" : " Open the download page in your web browser?"), lines.Skip(2).Take(8), page == "" ? "OK" : "Open download page", false) && page != "")
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
        }
        catch (Exception ex) { Dialog.Info(this, "Could not check", "The update address could not be reached: " + ex.Message); }
    }

    /// <summary>Saves the current window as a PNG with the given name in the given folder.</summary>
    private async Task SnapTo(string dir, string name)
    {
        // Waits 900 ms before capturing, so the window has that long to finish layout and drawing.
        await Task.Delay(900);
        var visual = (FrameworkElement)Content!;
        // The size is truncated to whole pixels and rendered at 96 DPI, one pixel per
        // device-independent unit.
        var bmp = new RenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // Any existing PNG with the same name in the folder is overwritten.
        using var fs = File.Create(Path.Combine(dir, name + ".png"));
        enc.Save(fs);
    }

    async Task Prove(string name, Func<Task> f)
    {
        // Anything thrown by `Work` or the test is caught and logged as FAIL with its message, so
        // a failing test adds a line instead of stopping the caller.
        try { await Work("Self-test: " + name, f); log.AppendLine("ok   " + name); }
        catch (Exception e) { log.AppendLine("FAIL " + name + ": " + e.Message); }
    }
}
