/*
 * Runs the app without a window in two modes. The weekly check counts bad and warn health results
 * across all Engine groups. Depending on stored settings, it then runs a quick clean and automatic
 * winget security updates, logs a summary and shows a short-lived tray balloon if there is
 * anything to report. The tray mode holds a named mutex, runs an incremental quick check at once
 * and then every 30 minutes, and keeps finding ids in a static set so each finding is announced
 * only once. Clicking a balloon starts a new copy of the executable with --run-health.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using System.Reflection;

namespace CareDesk;

/// <summary>
/// Two ways the app runs without being opened: a weekly scheduled task
/// and a small tray program started at sign-in.
/// </summary>
public static class Background
{
    /// <summary>
    /// The tray icon is shared by the menu handlers and Quick. It is assigned in StartTray before
    /// Quick first runs.
    /// </summary>
    private static NotifyIcon icon = null!;
    /// <summary>
    /// Kept in a static field for the life of the tray process, so the mutex stays owned.
    /// </summary>
    private static System.Threading.Mutex? mutex;

    /// <summary>The weekly check: count what's off, optionally clean and update, and ping if something needs attention.</summary>
    public static async Task WeeklyCheck()
    {
        var eng = new Engine();
        int bad = 0, warn = 0;
        foreach (var g in Engine.Groups)
            foreach (var h in await eng.Health(g))
            {
                if (h.Status == "bad") bad++;
                else if (h.Status == "warn") warn++;
            }

        // One simple tick keeps things tidy without surprising anyone with deleted files:
        // clearing temporary and crash-report folders is small and frees space.
        var cleaned = "";
        // Runs only when the stored autoclean value is exactly "1". Any failure, including a
        // result item without a freed value, is logged and leaves the stored last-clean values
        // unchanged.
        if (Store.Get("autoclean", "") == "1")
            try
            {
                var r = await eng.Run("clean-run", "usertemp,wintemp,wer,thumbs");
                double freed = 0;
                foreach (var x in r.EnumerateArray()) freed += x.GetProperty("freed").GetDouble();
                cleaned = Engine.SizeText(freed);
                Store.Set("lastClean", DateTime.Now.ToString("o"));
                Store.Set("lastCleanFreed", cleaned);
                Log.Write("Weekly quick clean freed " + cleaned);
            }
            catch (Exception e) { Log.Write("Weekly quick clean failed: " + e.Message); }

        // The one automatic action that earns its keep silently: security updates.
        // It only ever touches apps that allow automatic updates and aren't ignored.
        var updated = new List<string>();
        if (UpdateRules.AutoOn)
            try { updated = await AutoUpdate(eng, false); }
            catch (Exception e) { Log.Write("Automatic security updates failed: " + e.Message); }

        Log.Write($"Weekly check: {bad} problem(s), {warn} thing(s) to check" +
                  (UpdateRules.AutoOn ? $", {updated.Count} security update(s) installed" : ""));
        // With no problems and no updates there is no notification, so a run that only cleaned is
        // logged but not announced.
        if (bad + warn > 0 || updated.Count > 0)
        {
            var icon = MakeIcon("CareDesk");
            try
            {
                icon.BalloonTipClicked += (_, _) => OpenApp("--run-health");
                icon.Click += (_, _) => OpenApp("--run-health");
                // For example, bad 2 and warn 1 gives "Found 2 problem(s) and 1 thing(s) to check.
                // ", and bad 0 with warn 3 gives "Found 3 thing(s) to check. ".
                string line = (bad + warn == 0 ? "" :
                    "Found " + (bad > 0 ? bad + " problem(s)" : "") + (bad > 0 && warn > 0 ? " and " : "")
                    + (warn > 0 ? warn + " thing(s) to check" : "") + ". ");
                // At most four names are listed: six updates show the first four followed by " and
                // 2 more".
                if (updated.Count > 0)
                    line += "Updated: " + string.Join(", ", updated.Take(4))
                         + (updated.Count > 4 ? $" and {updated.Count - 4} more" : "") + ". ";
                if (cleaned != "") line += "Cleaned " + cleaned + ". ";
                icon.ShowBalloonTip(20000, "CareDesk weekly check", line + "Click to open CareDesk.",
                    bad > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
                // Keeps the icon and its click handlers alive for two minutes, because App shuts
                // down once this method returns. The finally block disposes the icon even if
                // showing it fails.
                await Task.Delay(TimeSpan.FromMinutes(2));
                icon.Visible = false;
            }
            finally { icon.Dispose(); }
        }
    }

    /// <summary>
    /// Install the pending winget updates for the apps that allow automatic updates
    /// and aren't ignored, one "winget upgrade --id" call per package. With
    /// <paramref name="dry"/> nothing is installed. Returns the friendly names of what ran.
    /// </summary>
    public static async Task<List<string>> AutoUpdate(Engine eng, bool dry)
    {
        var done = new List<string>();
        var j = await eng.Run("updates-list", null);
        // If the list run is not ok, an empty list comes back and nothing is reported as updated.
        if (!j.GetProperty("ok").GetBoolean()) return done;
        var ignored = UpdateRules.Ignored;
        foreach (var row in j.GetProperty("rows").EnumerateArray())
        {
            // Columns as used here: 0 is the display name, 1 the package id checked against the
            // rules, and 2 and 3 the versions logged as from and to.
            var c = row.EnumerateArray().Select(x => x.ToString()).ToArray();
            if (c.Length < 4) continue;
            if (!UpdateRules.IsAuto(c[1]) || ignored.Contains(c[1])) continue;
            // A dry run reports each eligible package by name without starting winget.
            if (dry) { done.Add(c[0]); continue; }
            try
            {
                var psi = new ProcessStartInfo("winget.exe")
                { UseShellExecute = false, CreateNoWindow = true };
                // ArgumentList passes the package id as a single argument, so it is never split on
                // spaces.
                foreach (var arg in new[] { "upgrade", "--id", c[1], "--exact", "--source", "winget", "--silent",
                    "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity" })
                    psi.ArgumentList.Add(arg);
                using var p = Process.Start(psi)!;
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(20));
                // A run longer than 20 minutes has its whole process tree killed and is left out
                // of the results.
                try { await p.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException) { try { p.Kill(true); } catch { } Log.Write("Automatic update of " + c[0] + " took too long and was stopped"); continue; }
                // Only exit code 0 counts as installed. Any other code is logged and the loop
                // moves on.
                if (p.ExitCode == 0) { done.Add(c[0]); Log.Write($"Automatic security update: {c[0]} {c[2]} to {c[3]}"); }
                else Log.Write($"Automatic security update of {c[0]} did not finish (code {p.ExitCode}); it stays on the App updates page");
            }
            catch (Exception e) { Log.Write("Automatic security update of " + c[0] + " could not start: " + e.Message); }
        }
        return done;
    }

    /// <summary>The tray program: start at sign-in, ping on anything new.</summary>
    public static bool StartTray()
    {
        // Only the process that creates the named mutex gets first set to true. A later tray start
        // returns false, and App then shuts it down.
        mutex = new System.Threading.Mutex(true, "CareDesk.Tray.Monitor", out bool first);
        if (!first) return false;

        icon = MakeIcon("CareDesk is watching this PC");
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open CareDesk", null, (_, _) => OpenApp());
        menu.Items.Add("Check now", null, async (_, _) => await Quick(true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Stop watching (until next sign-in)", null, (_, _) =>
            { icon.Visible = false; System.Windows.Application.Current.Shutdown(); });
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (_, _) => OpenApp();
        icon.BalloonTipClicked += (_, _) => OpenApp("--run-health");

        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        timer.Tick += async (_, _) => await Quick(false);
        timer.Start();
        _ = Quick(false);
        return true;
    }

    private static readonly HashSet<string> told = [];
    /// <summary>
    /// Starts an hour back, so the first check covers the hour before the tray started.
    /// </summary>
    private static DateTime lastCheck = DateTime.Now.AddHours(-1);

    private static async Task Quick(bool manual)
    {
        try
        {
            var eng = new Engine();
            // The window moves forward before the run, so a failed check's window is not retried.
            // A tray started at 10:00 asks first for findings since 9:00, then at 10:30 for those
            // since 10:00.
            var since = lastCheck; lastCheck = DateTime.Now;
            var j = await eng.Run("quick", since.ToString("yyyy-MM-ddTHH:mm:ss"));
            var shown = new List<string>(); bool serious = false;
            foreach (var f in j.EnumerateArray())
            {
                var id = f.GetProperty("id").ToString();
                // HashSet.Add returns false for an id already seen. Automatic checks skip those
                // ids, while a manual check shows them again.
                if (!told.Add(id) && !manual) continue;
                shown.Add(f.GetProperty("summary").ToString());
                if (f.GetProperty("status").ToString() == "bad") serious = true;
            }
            // The balloon shows up to three summaries, with the warning icon if any finding shown
            // is bad.
            if (shown.Count > 0)
                icon.ShowBalloonTip(20000, "CareDesk",
                    string.Join("\n", shown.Take(3)) + "\nClick to open CareDesk.",
                    serious ? ToolTipIcon.Warning : ToolTipIcon.Info);
            else if (manual)
                icon.ShowBalloonTip(8000, "CareDesk", "Nothing new to report.", ToolTipIcon.Info);
        }
        catch (Exception e)
        {
            Log.Write("Quick check failed: " + e.Message);
            if (manual) icon.ShowBalloonTip(8000, "CareDesk", "The check could not run: " + e.Message, ToolTipIcon.Warning);
        }
    }

    private static NotifyIcon MakeIcon(string tip)
    {
        var n = new NotifyIcon { Text = tip, Visible = true };
        try { n.Icon = System.Drawing.Icon.ExtractAssociatedIcon(App.ExePath); }
        catch { n.Icon = System.Drawing.SystemIcons.Information; }
        return n;
    }

    private static void OpenApp(string extra = "")
    {
        // The new copy is started without --noelevate, so it goes through App's elevation relaunch
        // like a normal launch. Start failures are ignored.
        try { Process.Start(new ProcessStartInfo(App.ExePath, extra) { UseShellExecute = true }); }
        catch { }
    }
}
