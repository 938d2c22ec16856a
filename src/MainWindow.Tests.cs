/*
 * Runs a scripted set of live tests against the main window and writes a plain-text report, and
 * builds the Privacy page with a few small layout helpers. RunLiveTests splits a comma-separated
 * spec into test names. For each one it switches pages and awaits the same Work actions the page
 * buttons use, then appends an "ok" or "FAIL" line to one shared StringBuilder. After every test
 * it saves a snapshot and rewrites live-test.txt, so the report always reflects the tests run so
 * far. Dialog.LastAuto is cleared and then read back to check what a dialog reported.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace CareDesk;

public partial class MainWindow
{
    /// <summary>
    /// Empty entries are dropped and each name is trimmed, so "quick, ,trial " runs exactly "quick"
    /// and "trial". Any exception inside a test becomes that test's FAIL line, and the loop moves
    /// on to the next name. When all names are done the window closes.
    /// </summary>
    async Task RunLiveTests(string spec, string dir)
    {
        // The folder is created again before each snapshot and report write, so those writes still
        // work if the folder is gone by then.
        Directory.CreateDirectory(dir);
        Dialog.Auto = true;
        var sb = new System.Text.StringBuilder();
        string report = Path.Combine(dir, "live-test.txt");
        Log.Write("LIVE TEST started: " + spec);
        await Task.Delay(2000);
        foreach (string t in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Free space is read before each test so its ok line can show the before and after
            // values.
            double before = Vitals.Disk().Free;
            var sw = Stopwatch.StartNew();
            try
            {
                if (t == "quick" || t == "full" || t == "service")
                {
                    Show("home");
                    // The names map to Maintenance arguments: quick is 0, full is 1 and service is
                    // 2.
                    await Work("Live test: " + t, () => Maintenance(t == "quick" ? 0 : t == "full" ? 1 : 2));
                    ((ScrollViewer)pages["home"]).ScrollToEnd();
                }
                else if (t.StartsWith("update:"))
                {
                    // Drops the seven-character "update:" prefix, so "update:Example.App" gives
                    // "Example.App".
                    string id = t[7..];
                    Show("updates");
                    await Work("Live test: checking for updates", CheckUpdates);
                    var row = updateRows.FirstOrDefault(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                    // A missing match is detected through Box being null, not through row itself.
                    if (row.Box == null) throw new Exception("No update is listed for " + id);
                    row.Box.IsChecked = true;
                    await Work("Live test: updating " + row.Name, UpdateSelected);
                    // Whether the row is still listed goes into the report only; it does not fail
                    // the test.
                    bool still = updateRows.Any(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                    sb.AppendLine($"     {row.Name}: {row.Current} -> {row.Available}; still listed as needing an update afterwards: {still}");
                    // Keeps the last four non-blank console lines, joined with " | ".
                    sb.AppendLine("     output tail: " + string.Join(" | ", updateConsole.Text.Split('\n').Select(l => l.Trim()).Where(l => l != "").TakeLast(4)));
                }
                else if (t == "trial")
                {
                    // The trial has ended: every cleaner should be locked, the rest available.
                    Licence.TestState = "expired";
                    // The finally block resets TestState and forceGate even when a check throws.
                    // The unlock check after it then runs with the real licence state.
                    forceGate = true;
                    try
                    {
                        current = "";
                        Show("clean");
                        // Passing needs both: the locked page shown and the Clean-up page hidden.
                        if (pages["locked"].Visibility != Visibility.Visible || pages["clean"].Visibility == Visibility.Visible)
                            throw new Exception("the Clean-up page was not locked after the trial ended");
                        await SnapTo(dir, "live-trial-locked");
                        Show("health");
                        if (pages["health"].Visibility != Visibility.Visible)
                            throw new Exception("the Health check page should stay available after the trial");
                        // A key in the right shape that was never issued must fail, while the
                        // stored key must still pass.
                        if (Licence.IsValid("ABCD-EFGH-JKMN-PQRS-TVWX-YZ01"))
                            throw new Exception("a made-up key was accepted");
                        if (!Licence.IsValid(Licence.SavedKey))
                            throw new Exception("this copy's real key was rejected");
                        sb.AppendLine("     trial ended: Clean-up locked, Health check still open, made-up key rejected, real key accepted. Status shown: " + Licence.StatusText);
                    }
                    finally { Licence.TestState = null; forceGate = false; }
                    current = "";
                    Show("clean");
                    if (pages["clean"].Visibility != Visibility.Visible) throw new Exception("Clean-up did not unlock again with a valid key");
                }
                else if (t == "updatecheck")
                {
                    // Settings -> Check now, against the test site.
                    Show("settings");
                    // Cleared first so text from an earlier dialog cannot satisfy the "is
                    // available" check.
                    Dialog.LastAuto = "";
                    await Work("Live test: checking for a new version", CheckAppUpdate);
                    sb.AppendLine("     dialog shown: " + Dialog.LastAuto);
                    if (!Dialog.LastAuto.Contains("is available"))
                        throw new Exception("the update check did not report the newer test version");
                }
                else if (t.StartsWith("uninstall:"))
                {
                    // Drops the ten-character "uninstall:" prefix. The name must match exactly,
                    // including case.
                    string name = t[10..];
                    Show("uninstall");
                    await Work("Live test: reading the program list", LoadPrograms);
                    var p = progs.FirstOrDefault(x => x.Name == name) ?? throw new Exception(name + " is not installed");
                    await Work("Live test: uninstalling " + name, () => UninstallProgram(p));
                    if (progs.Any(x => x.Name == name)) throw new Exception(name + " is still installed");
                    // Expects the first Border in leftoverHost to hold a StackPanel with one
                    // CheckBox per folder, each labelled by a TextBlock path. Any other layout
                    // makes a cast throw, which is reported as a FAIL.
                    var border = leftoverHost.Children.OfType<Border>().FirstOrDefault() ?? throw new Exception("no leftover panel was shown");
                    var panel = (StackPanel)border.Child;
                    var boxes = panel.Children.OfType<CheckBox>().ToList();
                    var paths = boxes.Select(b => ((TextBlock)b.Content).Text).ToList();
                    await SnapTo(dir, "live-uninstall-leftovers");
                    // Checked after the snapshot, so a screenshot exists even when no folders were
                    // offered.
                    if (boxes.Count == 0) throw new Exception("no leftover folders were found for the test program");
                    foreach (var b in boxes) b.IsChecked = true;
                    Dialog.LastAuto = "";
                    // Raises ClickEvent on the panel's first Button, as a real press would. The
                    // outcome is then read from LastAuto.
                    panel.Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    sb.AppendLine($"     uninstalled; leftover folders offered: {boxes.Count} ({string.Join(" ; ", paths)})");
                    sb.AppendLine("     after pressing Move to Recycle Bin: " + Dialog.LastAuto);
                }
                else if (t.StartsWith("trackers:"))
                {
                    // Drops the nine-character "trackers:" prefix; the browser name must match
                    // exactly.
                    string browser = t[9..];
                    Show("privacy");
                    await Work("Live test: scanning for trackers", ScanPrivacy);
                    var scanned = privScans.Where(x => x.P.Browser == browser).ToList();
                    if (scanned.Count == 0) throw new Exception(browser + " was not found");
                    // A profile that is open or unreadable would make the before and after counts
                    // meaningless, so it fails here.
                    if (scanned.Any(x => x.InUse || x.Error != "")) throw new Exception(browser + " is open or could not be read");
                    int total = scanned.Sum(x => x.Total), track = scanned.Sum(x => x.Trackers);
                    await SnapTo(dir, "live-trackers-before");
                    // privScans is narrowed to this browser's profiles before RemoveTrackers runs,
                    // and it is read again afterwards for the new counts.
                    privScans = scanned;
                    await Work("Live test: removing trackers from " + browser, RemoveTrackers);
                    var rescanned = privScans.Where(x => x.P.Browser == browser).ToList();
                    await SnapTo(dir, "live-trackers-after");
                    int total2 = rescanned.Sum(x => x.Total), track2 = rescanned.Sum(x => x.Trackers);
                    sb.AppendLine($"     {browser} before: {total} cookies, {track} trackers. After: {total2} cookies, {track2} trackers. Dialog: {Dialog.LastAuto}");
                    if (rescanned.Any(x => x.InUse || x.Error != "")) throw new Exception("the cookie file could not be read afterwards");
                    if (track2 != 0) throw new Exception(track2 + " trackers were left behind");
                    // Only trackers may go: with 120 cookies of which 30 are trackers, exactly 90
                    // must remain.
                    if (total2 != total - track) throw new Exception($"expected {total - track} ordinary cookies to remain, found {total2}");
                    // The .caredesk-backup file next to each cookie file must be gone once removal
                    // finishes.
                    if (scanned.Any(x => File.Exists(x.P.File + ".caredesk-backup"))) throw new Exception("the safety copy was left behind");
                }
                else if (t.StartsWith("notify:"))
                {
                    // e.g. notify:Microsoft Edge:wordpress.com
                    string[] bits = t.Split(':', 3);
                    // The limit of three parts keeps any further colons inside the website part.
                    if (bits.Length < 3) throw new Exception("use notify:<browser>:<website>");
                    Show("privacy");
                    await Work("Live test: scanning", ScanPrivacy);
                    var allowed = Privacy.NotifySites();
                    SiteNotify target = allowed.FirstOrDefault(x => x.P.Browser == bits[1] && x.Site == bits[2])
                        ?? throw new Exception(bits[2] + " is not allowed to send notifications in " + bits[1]);
                    ((ScrollViewer)pages["privacy"]).ScrollToEnd();
                    await SnapTo(dir, "live-notify-before");
                    // The fingerprint is taken before removal and compared afterwards, to prove
                    // nothing else in the settings file changed.
                    string blockedBefore = Privacy.NotifyFingerprint(target.PrefFile, target.Key);
                    Dialog.LastAuto = "";
                    await Work("Live test: removing the notification permission", () => RemoveNotify(target));
                    ((ScrollViewer)pages["privacy"]).ScrollToEnd();
                    await SnapTo(dir, "live-notify-after");
                    var remaining = Privacy.NotifySites();
                    sb.AppendLine($"     allowed before: {string.Join(", ", allowed.Select(x => x.P.Browser + "/" + x.Site))}. Allowed after: {string.Join(", ", remaining.Select(x => x.P.Browser + "/" + x.Site))}. Dialog: {Dialog.LastAuto}");
                    if (remaining.Any(x => x.PrefFile == target.PrefFile && x.Key == target.Key)) throw new Exception("the permission is still there");
                    // Exactly one permission must go: with 5 allowed before, 4 must remain.
                    if (remaining.Count != allowed.Count - 1) throw new Exception($"expected {allowed.Count - 1} permissions to remain, found {remaining.Count}");
                    if (Privacy.NotifyFingerprint(target.PrefFile, target.Key) != blockedBefore) throw new Exception("something else in the browser's settings file changed");
                    // Neither the .caredesk-backup nor the .caredesk-new working copy may remain.
                    if (File.Exists(target.PrefFile + ".caredesk-backup") || File.Exists(target.PrefFile + ".caredesk-new")) throw new Exception("a working copy was left behind");
                }
                else if (t.StartsWith("fix:"))
                {
                    // Drops the four-character "fix:" prefix and matches the quick fix by its
                    // exact title.
                    var tool = allTools.FirstOrDefault(x => x.Title == t[4..]) ?? throw new Exception("no such quick fix");
                    Show("repair");
                    ((ScrollViewer)pages["repair"]).ScrollToEnd();
                    foreach (var step in tool.Steps)
                    {
                        // Steps run one at a time through repairConsole. A snapshot is saved after
                        // each step, and the first non-zero exit code stops the fix with a FAIL.
                        int code = await repairConsole.Run(step.Title, step.File, step.Args, step.Unicode, false);
                        // A step titled "Flush DNS" gives the snapshot name "live-fix-flush-dns".
                        await SnapTo(dir, "live-fix-" + step.Title.Replace(' ', '-').ToLower());
                        sb.AppendLine($"     {step.Title}: finished with code {code}");
                        if (code != 0) throw new Exception(step.Title + " ended with code " + code);
                    }
                }
                else throw new Exception("unknown test");
                // Elapsed time is rounded to whole seconds.
                sb.AppendLine($"ok   {t}  ({sw.Elapsed.TotalSeconds:0} s)  free space {Engine.SizeText(before)} -> {Engine.SizeText(Vitals.Disk().Free)}");
            }
            catch (Exception ex) { sb.AppendLine($"FAIL {t}: {ex.Message}"); }
            // Colons are not allowed in Windows file names, so "update:Example.App" is saved as
            // "live-update-Example.App". A failed snapshot is ignored.
            try { Directory.CreateDirectory(dir); await SnapTo(dir, "live-" + t.Replace(':', '-')); } catch { }
            // The whole report is rewritten after each test, not appended to.
            try { Directory.CreateDirectory(dir); File.WriteAllText(report, sb.ToString()); }
            catch (Exception ex) { Log.Write("Live test report could not be written: " + ex.Message); }
        }
        // Newlines become " ; " so the summary fits on one log line.
        Log.Write("LIVE TEST finished: " + sb.ToString().Replace("\n", " ; "));
        Close();
    }

    /// <summary>
    /// A Ghost-styled button made smaller than the default: 32 high, tighter padding, 13-point
    /// text.
    /// </summary>
    static Button Small(string text, Action click)
    {
        var b = Ui.Btn(text, "Ghost", click);
        b.MinHeight = 32; b.Padding = new Thickness(14, 4, 14, 4); b.FontSize = 13; b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>
    /// Remove stays disabled until a scan has run. privHost holds the results and starts with a
    /// hint to press Scan.
    /// </summary>
    FrameworkElement BuildPrivacy()
    {
        var scan = ABtn("Scan for trackers", "Ghost", "Scanning...", ScanPrivacy);
        privRemove = ABtn("Remove trackers...", "Primary", "Removing...", RemoveTrackers);
        privRemove.IsEnabled = false;
        var v = Page("Privacy", "Finds the tracking cookies that advertising and analytics companies leave in your browsers, removes them without signing you out of anything, and checks that each browser's own tracking protection is switched on.", out StackPanel c, scan, privRemove);
        privHost = new StackPanel();
        c.Children.Add(privHost);
        privHost.Children.Add(Empty("Press Scan for trackers. It only reads, and takes a few seconds."));
        return v;
    }

    /// <summary>
    /// The Default profile and every Firefox profile get no suffix. Chrome with profile "Profile 1"
    /// shows "Chrome (Profile 1)".
    /// </summary>
    static string BrowserLabel(BrowserProfile p)
    {
        return p.Browser + (p.Profile == "Default" || p.Browser == "Firefox" ? "" : " (" + p.Profile + ")");
    }

    /// <summary>
    /// Every entry other than "Website analytics" counts as one company, duplicates included.
    /// ["X","Website analytics","Y"] gives "from 2 advertising companies and website analytics
    /// tools". An empty list, or one holding only analytics, gives the analytics-only sentence.
    /// </summary>
    static string Who(IEnumerable<string> companies)
    {
        var list = companies.ToList();
        int firms = list.Count(c => c != "Website analytics");
        bool analytics = list.Count > firms;
        if (firms == 0) return "all left by website analytics tools";
        return $"from {firms} advertising compan{(firms == 1 ? "y" : "ies")}" + (analytics ? " and website analytics tools" : "");
    }

    /// <summary>A card with a title and wording on the left and buttons on the right.</summary>
    FrameworkElement InfoRow(string title, string text, UIElement? right)
    {
        // The first column takes the remaining width and the second sizes to the buttons. The
        // 20-unit right margin on the body text keeps it clear of them.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Ui.T(title, 15, "Text", bold: true));
        var body = Ui.T(text, 13, "Muted", false);
        body.Margin = new Thickness(0, 4, 20, 0);
        left.Children.Add(body);
        grid.Children.Add(left);
        if (right != null) { Grid.SetColumn(right, 1); grid.Children.Add(right); }
        return Ui.Card(grid, 16);
    }

    /// <summary>Horizontal row of buttons for the right side of a card.</summary>
    static StackPanel RightSide(params UIElement[] items)
    {
        // Each FrameworkElement item gets a 10-unit left gap and vertical centring. Other
        // UIElements are added as they are.
        var s = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var it in items)
        {
            if (it is FrameworkElement f) { f.Margin = new Thickness(10, 0, 0, 0); f.VerticalAlignment = VerticalAlignment.Center; }
            s.Children.Add(it);
        }
        return s;
    }
}
