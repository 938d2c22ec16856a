/*
 * Builds and runs the Home and Disk space pages of the main window. BuildHome creates the
 * health-score card, three live gauges, three maintenance cards and an activity list, and stores
 * its controls in window fields that UpdateVitals, RefreshHome and RunSteps fill in later. A 1.5
 * second timer keeps the gauges current, but only while the home page is shown. Maintenance asks
 * the engine what can be cleaned, confirms the plan with the person, then builds a list of step
 * rows paired with async actions that RunSteps runs in order, with a progress bar and a
 * before-and-after free-space summary. BuildSpace lays out the folder-size explorer, and DirSize
 * totals the bytes under one folder and can be cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CareDesk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates every home control once and assigns the shared ones to fields. UpdateVitals,
    /// RefreshHome and RunSteps write into those fields, so they rely on this method having run
    /// first. RefreshHome's null check on gScore covers the case where it has not run yet.
    /// </summary>
    FrameworkElement BuildHome()
    {
        var page = Page("Home", "How this PC is doing right now, and one-click maintenance.", out var stack);

        // ---- Health score + live vitals ---------------------------------
        var heroGrid = new Grid();
        heroGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        heroGrid.ColumnDefinitions.Add(new());

        gScore = new ArcGauge(172) { HighIsGood = true, Thickness = 15, Suffix = "", Caption = "health score", Margin = new Thickness(6, 4, 30, 4) };
        heroGrid.Children.Add(gScore);

        var heroText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(heroText, 1);
        scoreTitle = new() { FontSize = 27, FontWeight = FontWeights.Bold, Foreground = Ui.R("Text"), TextWrapping = TextWrapping.Wrap };
        scoreText = Ui.T("", 14, "Muted");
        scoreText.Margin = new Thickness(0, 8, 0, 0);
        scoreText.MaxWidth = 640; scoreText.HorizontalAlignment = HorizontalAlignment.Left;
        upText = Ui.T("", 13, "Muted"); upText.Margin = new Thickness(0, 6, 0, 0);
        var heroButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        // Show("health") runs before RunHealth starts, so the check runs with its page already on
        // screen.
        heroButtons.Children.Add(ABtn("Run health check", "Primary", "Checking...", () => { Show("health"); return RunHealth(); }));
        var detail = Ui.Btn("View details", "Ghost", () => Show("health")); detail.Margin = new Thickness(10, 0, 0, 0);
        heroButtons.Children.Add(detail);
        heroText.Children.Add(scoreTitle); heroText.Children.Add(scoreText); heroText.Children.Add(upText); heroText.Children.Add(heroButtons);
        heroGrid.Children.Add(heroText);

        var heroCard = Ui.Card(heroGrid, 24);
        heroCard.Background = Ui.R("HeroFill");
        stack.Children.Add(heroCard);

        // ---- Live gauges -------------------------------------------------
        var gaugeRow = new Grid();
        // A ColumnDefinition with no width defaults to one star, so the three cards share the row
        // equally.
        for (int i = 0; i < 3; i++) gaugeRow.ColumnDefinitions.Add(new() { });
        gCpu = new ArcGauge(104); gMem = new ArcGauge(104); gDisk = new ArcGauge(104);
        cpuSub = Ui.T("", 13, "Muted"); memSub = Ui.T("", 13, "Muted"); diskSub = Ui.T("", 13, "Muted");
        // Each gauge is paired with its label and subtitle block so the loop below can lay out all
        // three the same way. TrimEnd drops a trailing backslash, so a drive value like C:\ is
        // shown as C:.
        var items = new (ArcGauge g, string name, TextBlock sub)[] { (gCpu, "Processor", cpuSub), (gMem, "Memory", memSub), (gDisk, "Drive " + Vitals.SystemDrive.TrimEnd('\\'), diskSub) };
        for (int i = 0; i < 3; i++)
        {
            var cell = new DockPanel();
            items[i].g.Margin = new Thickness(0, 0, 18, 0);
            DockPanel.SetDock(items[i].g, Dock.Left);
            cell.Children.Add(items[i].g);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Ui.T(items[i].name, 17, "Text", true));
            items[i].sub.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(items[i].sub);
            var live = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            live.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Ui.R("Green"), VerticalAlignment = VerticalAlignment.Center });
            live.Children.Add(new TextBlock { Text = "live", FontSize = 11, Foreground = Ui.R("Muted"), Margin = new Thickness(6, 0, 0, 0) });
            text.Children.Add(live);
            cell.Children.Add(text);
            var card = Ui.Card(cell, 18);
            // Only inner edges get a margin. Column 0 gets 0 left and 5 right, column 1 gets 5 on
            // both sides, and column 2 gets 5 left and 0 right. The gap between cards is therefore
            // 10, and the outer edges line up with the full-width cards above and below.
            card.Margin = new Thickness(i == 0 ? 0 : 5, 0, i == 2 ? 0 : 5, 10);
            Grid.SetColumn(card, i);
            gaugeRow.Children.Add(card);
        }
        stack.Children.Add(gaugeRow);

        // ---- One-click tasks ---------------------------------------------
        stack.Children.Add(Section("One-click maintenance"));
        var taskRow = new Grid();
        for (int i = 0; i < 3; i++) taskRow.ColumnDefinitions.Add(new() { });
        var tasks = new (string name, string text, string time, string glyph, string c1, string c2)[]
        {
            ("Quick clean", "Clears temporary files, old error reports, the thumbnail cache and the Recycle Bin.", "About a minute", "\uE74D", "#34E27A", "#19C9B4"),
            ("Full clean", "Quick clean plus browser caches and leftover Windows Update files.", "A few minutes", "\uEA99", "#38BDF8", "#6366F1"),
            ("Full service", "Full clean, then Windows component clean-up, Windows image repair and the system file check.", "30 to 60 minutes", "\uE90F", "#F59E0B", "#EF4444")
        };
        for (int i = 0; i < 3; i++)
        {
            // A for loop shares one variable i across all iterations and leaves it at 3 when it
            // ends. Copying i into level gives each lambda its own value, so the buttons call
            // Maintenance with 0, 1 and 2, which index the names array there.
            int level = i;
            var t = tasks[i];
            var col = new DockPanel();
            var go = ABtn("Start...", i == 0 ? "Primary" : "Ghost", "Working...", () => Maintenance(level));
            go.HorizontalAlignment = HorizontalAlignment.Left;
            go.Margin = new Thickness(0, 14, 0, 0);
            DockPanel.SetDock(go, Dock.Bottom);
            col.Children.Add(go);
            // All three buttons are collected so RunSteps can disable them while a job runs and
            // enable them again when it ends.
            maintButtons.Add(go);

            var inner = new StackPanel();
            var badge = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(13), Background = Ui.Grad(t.c1, t.c2, 45), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            badge.Child = new TextBlock { Text = t.glyph, FontFamily = (FontFamily)Application.Current.Resources["Icons"], FontSize = 21, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(badge);
            inner.Children.Add(Ui.T(t.name, 18, "Text", true));
            var desc = Ui.T(t.text, 13, "Muted"); desc.Margin = new Thickness(0, 5, 0, 0); inner.Children.Add(desc);
            var needs = Ui.T("Takes: " + t.time, 12, "Cyan"); needs.Margin = new Thickness(0, 8, 0, 0); inner.Children.Add(needs);
            col.Children.Add(inner);
            var card = Ui.Card(col, 20);
            card.Margin = new Thickness(i == 0 ? 0 : 5, 0, i == 2 ? 0 : 5, 10);
            Grid.SetColumn(card, i);
            taskRow.Children.Add(card);
        }
        stack.Children.Add(taskRow);

        // ---- Live output from whatever the app is doing ------------------
        runHost = new StackPanel();
        stack.Children.Add(runHost);

        stack.Children.Add(Section("Recent activity"));
        activityList = new StackPanel();
        stack.Children.Add(Ui.Card(activityList, 18));

        vitalsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The timer keeps ticking on other pages but does no work there. The vitals are refreshed
        // only while current is "home".
        vitalsTimer.Tick += (_, _) => { if (current == "home") UpdateVitals(); };
        vitalsTimer.Start();
        Vitals.Cpu();
        return page;
    }

    void UpdateVitals()
    {
        var c = Vitals.Cpu();
        var m = Vitals.Memory();
        var d = Vitals.Disk();
        gCpu.Set(c); gMem.Set(m.Percent); gDisk.Set(d.Percent);
        // For example, 30% reads as "Working" and 80% as "Very busy". The temperature is appended
        // only once PollTemps has stored a value. PollTemps is started after this line and
        // finishes asynchronously, so the text always shows an earlier reading.
        cpuSub.Text = (c < 25 ? "Quiet" : c < 70 ? "Working" : "Very busy") + (cpuTemp.HasValue ? $"  ·  {cpuTemp:0} °C" : "");
        PollTemps();
        memSub.Text = Engine.SizeText(m.Free) + " free of " + Engine.SizeText(m.Total);
        diskSub.Text = Engine.SizeText(d.Free) + " free of " + Engine.SizeText(d.Total);
        var up = Vitals.Uptime;
        // 1 day 3 hours 20 minutes shows as "1 day(s) 3 hour(s)", 2 hours 5 minutes as "2 hour(s)
        // 5 minute(s)", and anything under an hour as minutes only. The last-clean suffix appears
        // only when lastCleanFreed is stored and lastClean parses as a round-trip date.
        upText.Text = "Running since the last restart: " + (up.TotalDays >= 1 ? $"{(int)up.TotalDays} day(s) {up.Hours} hour(s)"
            : up.TotalHours >= 1 ? $"{(int)up.TotalHours} hour(s) {up.Minutes} minute(s)" : $"{up.Minutes} minute(s)")
            + (Store.Get("lastCleanFreed", "") != "" && DateTime.TryParse(Store.Get("lastClean", ""), null, System.Globalization.DateTimeStyles.RoundtripKind, out var lc)
                ? $"   |   Last clean-up: {lc:d MMM}, freed {Store.Get("lastCleanFreed", "")}" : "");
    }

    /// <summary>
    /// This is started and not awaited, so it must never throw. It does nothing unless the app is
    /// running as administrator, no read is already in flight, and at least 8 seconds have passed
    /// since the last attempt.
    /// </summary>
    async void PollTemps()
    {
        if (!Engine.IsAdmin || tempBusy || (DateTime.Now - tempAt).TotalSeconds < 8) return;
        tempBusy = true;
        // Sensors.Read runs on a worker thread. The await resumes on the UI thread, so cpuTemp is
        // written there. On any error the previous cpuTemp stays as it was.
        try { var readings = await Task.Run(Sensors.Read); cpuTemp = Sensors.CpuTemp(readings); }
        catch { }
        finally { tempAt = DateTime.Now; tempBusy = false; }
    }

    void RefreshHome()
    {
        if (gScore == null) return;
        // A score is shown only when both score and scoreAt parse. If either is missing or
        // malformed, the "Not checked yet" branch runs. The bad and warn counts fall back to 0
        // when absent.
        if (int.TryParse(Store.Get("score", ""), out int score) && DateTime.TryParse(Store.Get("scoreAt", ""), null, System.Globalization.DateTimeStyles.RoundtripKind, out var scoreAt))
        {
            int.TryParse(Store.Get("bad", ""), out int bad);
            int.TryParse(Store.Get("warn", ""), out int warn);
            // Clears the "?" that the else branch sets, so the number shows again after the first
            // health check.
            gScore.CentreOverride = null;
            gScore.Set(score);
            scoreTitle.Text = bad > 0 ? "This PC needs attention" : warn > 0 ? "This PC is in fair shape" : "This PC is in good shape";
            var since = DateTime.Now - scoreAt;
            // 30 seconds reads as "just now", 90 minutes as "1 hour(s) ago" and 50 hours as "2
            // day(s) ago". Values are truncated, not rounded.
            string ago = since.TotalMinutes < 2 ? "just now" : since.TotalHours < 1 ? $"{(int)since.TotalMinutes} minutes ago" : since.TotalDays < 1 ? $"{(int)since.TotalHours} hour(s) ago" : $"{(int)since.TotalDays} day(s) ago";
            scoreText.Text = $"The last health check ({ago}) found {bad} problem(s) and {warn} thing(s) to check."
                + (since.TotalDays > 7 ? " That was over a week ago: run it again for an up-to-date picture." : "");
        }
        else
        {
            gScore.CentreOverride = "?";
            // Set is not called on this path, so the gauge is redrawn explicitly to show the
            // override.
            gScore.InvalidateVisual();
            scoreTitle.Text = "Not checked yet";
            scoreText.Text = "Run the health check to give this PC a score. It reads Windows' own records and changes nothing.";
        }
        UpdateVitals();
        // The list is rebuilt from scratch on every refresh, so earlier rows are not duplicated.
        activityList.Children.Clear();
        // Up to seven log entries are shown. Element 0 of each entry fills the fixed 150-pixel
        // column. Element 1 is trimmed with an ellipsis and kept whole in the tooltip.
        var entries = Log.Tail(7);
        if (entries.Count == 0) activityList.Children.Add(Ui.T("Nothing yet. Everything CareDesk does is recorded here.", 13, "Muted"));
        foreach (var row in entries)
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new() { Width = new GridLength(150) });
            g.ColumnDefinitions.Add(new());
            g.Children.Add(new TextBlock { Text = row[0], FontSize = 13, Foreground = Ui.R("Muted") });
            var t = new TextBlock { Text = row[1], FontSize = 13, Foreground = Ui.R("Text"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = row[1] };
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            activityList.Children.Add(g);
        }
    }

    // ---------------------------------------------------------------------
    // Maintenance runner. Each step is described first and runs afterwards,
    // so the person always sees what is about to happen.
    // ---------------------------------------------------------------------
    async Task Maintenance(int level)
    {
        // Only one console job can run at a time, and the check happens before any scanning.
        if (ConsolePanel.Running) { Dialog.Info(this, "One at a time", "Another job is still running. Wait for it to finish first.", null); return; }
        // Level 2 runs repair tools, so it is refused up front without administrator rights.
        if (level == 2 && !Engine.IsAdmin) { Dialog.Info(this, "Needs full access", "The full service uses Windows repair tools, which need administrator rights. Use Restart with full access at the top of the window.", null); return; }

        string name = new[] { "Quick clean", "Full clean", "Full service" }[level];
        statusText.Text = "Measuring what can be cleaned...";
        var scan = await eng.Run("clean-scan", null);
        // Full service uses the same cleaning groups as Full clean. The scan result is an array of
        // objects carrying id, title and bytes.
        var want = level == 0 ? QuickIds : FullIds;
        var items = scan.EnumerateArray().Where(e => want.Contains(e.GetProperty("id").ToString())).ToList();
        double freeable = items.Sum(e => e.GetProperty("bytes").GetDouble());

        var lines = items.Select(e => $"Delete: {e.GetProperty("title")}  -  {Engine.SizeText(e.GetProperty("bytes").GetDouble())}").ToList();
        if (items.Count == 0) lines.Add("Nothing to delete: these areas are already clean.");
        if (level == 2)
        {
            lines.Add("Then: Windows component clean-up (5 to 20 minutes)");
            lines.Add("Then: Windows image repair (10 to 30 minutes)");
            lines.Add("Then: System file check (5 to 15 minutes)");
        }
        // Cleaning levels with nothing to delete stop here. Full service carries on because its
        // repair steps still have work to do.
        if (level < 2 && items.Count == 0)
        {
            Dialog.Info(this, name, "There is nothing to clean right now.", lines);
            return;
        }

        bool restore;
        // The warning mentions the Recycle Bin only when the "recycle" group is among the planned
        // items. The confirm button for cleaning shows the total freeable size.
        if (!Dialog.Confirm(this, "Start " + name.ToLower() + "?",
            $"This is exactly what will happen. Deleted files cannot be brought back" +
            (items.Any(e => e.GetProperty("id").ToString() == "recycle") ? ", including everything in the Recycle Bin" : "") + ". Files in use or protected are left alone.",
            lines, level == 2 ? "Start full service" : "Delete " + Engine.SizeText(freeable),
            level < 2, "Create a restore point first (takes about a minute)", level == 2 && Engine.IsAdmin,
            out restore)) return;

        foreach (var b in maintButtons) b.IsEnabled = false;
        var steps = new List<(StepRow row, Func<Task<(bool ok, string text)>> act)>();
        // Free space is taken before any step runs, including the restore point, so the final
        // summary covers the whole job.
        double freeBefore = Vitals.Disk().Free;

        if (restore) steps.Add((new StepRow("Create a restore point"), async () =>
        {
            var result = await eng.Run("restore", null);
            // The step counts as successful unless the result is an object whose ok property is
            // literally false. An array, string or object without ok all count as success.
            bool ok = !(result.ValueKind == JsonValueKind.Object && result.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.False);
            return (ok, ok ? "A restore point was created. If anything goes wrong, Windows can roll back to it." : "Could not create one. Carrying on anyway.");
        }));
        if (items.Count > 0) steps.Add((new StepRow($"Delete {items.Count} group(s) of unneeded files"), async () =>
        {
            // The whole wanted list is passed, not only the groups the scan found non-empty.
            var result = await eng.Run("clean-run", string.Join(",", want));
            double freed = 0;
            int n = 0;
            foreach (var e in result.EnumerateArray())
            {
                if (e.TryGetProperty("freed", out var f)) freed += f.GetDouble();
                // Only entries whose status is not "nothing" are counted. For example, statuses
                // deleted, nothing, deleted give n = 2. When n is 0 the row is marked as not ok.
                if (e.GetProperty("status").ToString() != "nothing") n++;
            }
            return (n > 0, n > 0 ? $"Deleted {Engine.SizeText(freed)} from {n} group(s)." : "Nothing needed deleting.");
        }));
        if (level == 2)
        {
            // The foreach variable is fresh on each iteration, so every lambda runs its own repair
            // step through RunPrivileged.
            foreach (var step in new[] { ComponentStep, DismStep, SfcStep })
                steps.Add((new StepRow(step.Title), () => RunPrivileged(step)));
        }
        await RunSteps(name, level == 2, steps, freeBefore);
    }

    /// <summary>
    /// Runs steps strictly one after another on the UI thread. It always re-enables the maintenance
    /// buttons and writes a summary, even if the loop is interrupted.
    /// </summary>
    async Task RunSteps(string name, bool repairNote, List<(StepRow row, Func<Task<(bool ok, string text)>> act)> steps, double before)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.T(name + " in progress", 17, "Text", true));
        var bar = new Meter(10) { Margin = new Thickness(0, 12, 0, 8) };
        panel.Children.Add(bar);
        int stepIndex = 0;

        // Repair tools report a percentage. Show it for the active step
        // instead of a frozen row, so a 20 minute repair does not look hung.
        void Progress(double p)
        {
            // stepIndex is 1-based and stays 0 until the first step starts. Reports arriving
            // before that, after the last step, or during shutdown are ignored.
            if (Dispatcher.HasShutdownStarted || stepIndex < 1 || stepIndex > steps.Count) return;
            string label = $"Working... {p:0}%";
            // At 99.5% and above the format would round to 100%, so "Finishing" is shown instead.
            if (p >= 99.5) label = "Finishing";
            steps[stepIndex - 1].row.Busy(label);
        }
        // The handler is removed in the finally block below, so a later job's progress never lands
        // in this panel's rows.
        repairConsole.Progress += Progress;

        foreach (var s in steps) panel.Children.Add(s.row.Root);
        var summary = Ui.T("", 14, "Text");
        summary.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(summary);
        // Only the newest job's card is kept in runHost.
        runHost.Children.Clear();
        var card = Ui.Card(panel, 22);
        card.BorderBrush = Ui.R("Accent");
        runHost.Children.Add(card);
        Ui.Reveal(card, 14, 260);
        card.BringIntoView();
        Log.Write("Started: " + name);

        try
        {
            int i = 0;
            foreach (var s in steps)
            {
                i++;
                stepIndex = i;
                // The bar shows how many steps have finished. With 4 steps, step 3 starts at 50%.
                bar.Set((i - 1) * 100.0 / steps.Count);
                statusText.Text = $"{name}: step {i} of {steps.Count}...";
                s.row.Start();
                // A step that throws is marked as failed, and the loop moves on to the next step.
                try { var (ok, text) = await s.act(); s.row.Done(ok, text); }
                catch (Exception e) { s.row.Done(false, "Could not finish: " + e.Message); }
            }
        }
        finally
        {
            foreach (var b in maintButtons) b.IsEnabled = true;
            repairConsole.Progress -= Progress;
            bar.Set(100);
            double after = Vitals.Disk().Free;
            // This is the difference in drive free space, so other activity on the drive during
            // the job also shows up here. More than 1048576 bytes (1 MiB) counts as recovered.
            double freed = after - before;
            ((TextBlock)panel.Children[0]).Text = name + " finished";
            summary.Text = $"Free space before: {Engine.SizeText(before)}.  Free space now: {Engine.SizeText(after)}.  " +
                (freed > 1048576 ? $"Recovered {Engine.SizeText(freed)}." : "No measurable change in free space.") +
                (repairNote ? "  The full output of each repair is on the Repair tools page." : "");
            Log.Write($"Finished: {name}. Free space {Engine.SizeText(before)} -> {Engine.SizeText(after)}");
            loaded.Remove("clean");
            RefreshHome();
        }
    }

    // ---------------------------------------------------------------------
    // Disk space explorer. Sizes run in the background and stop as soon as
    // another folder is chosen, so nothing blocks on a drive with millions
    // of files.
    // ---------------------------------------------------------------------
    FrameworkElement BuildSpace()
    {
        string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var page = Page("Disk space", "Shows which folders are taking up the room, biggest first. Click a folder to look inside it. Nothing is changed or deleted here.", out var stack,
            ABtn("Measure my user folder", "Ghost", "Measuring...", () => Measure(user)),
            ABtn("Measure drive " + Vitals.SystemDrive.TrimEnd('\\'), "Primary", "Measuring...", () => Measure(Vitals.SystemDrive)));
        var nav = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The trailing backslash is trimmed before asking for the parent. When spaceCur is null or
        // no parent is returned, the button completes without measuring. It starts disabled
        // because nothing has been measured yet.
        spaceUp = ABtn("Up one level", "Ghost", "Measuring...", () => { var p = System.IO.Path.GetDirectoryName(spaceCur?.TrimEnd('\\')); return string.IsNullOrEmpty(p) ? Task.CompletedTask : Measure(p); });
        spaceUp.MinHeight = 34; spaceUp.Padding = new Thickness(14, 5, 14, 5);
        spaceUp.IsEnabled = false;
        spaceUp.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(spaceUp, Dock.Left);
        nav.Children.Add(spaceUp);
        // The path is quoted so folders with spaces reach Explorer as one argument. A failure to
        // start Explorer is ignored. Before any folder is chosen, the button does nothing.
        var open = Ui.Btn("Open in File Explorer", "Ghost", () => { if (spaceCur != null) try { Process.Start("explorer.exe", "\"" + spaceCur + "\""); } catch { } });
        open.MinHeight = 34; open.Padding = new Thickness(14, 5, 14, 5);
        DockPanel.SetDock(open, Dock.Right);
        nav.Children.Add(open);
        spacePath = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.R("Text"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // spacePath is the last child, so DockPanel gives it the width left between the two
        // buttons, and long paths are trimmed.
        nav.Children.Add(spacePath);
        stack.Children.Add(nav);
        spaceStatus = Ui.T("", 13, "Muted"); spaceStatus.Margin = new Thickness(2, 0, 0, 10);
        stack.Children.Add(spaceStatus);
        spaceList = new StackPanel();
        stack.Children.Add(spaceList);
        spaceList.Children.Add(Empty("Choose what to measure with the buttons above. Measuring the whole drive reads every folder and can take a minute or two."));
        return page;
    }

    // Only used by the space explorer, which is separate from the cleaner's
    // own scanner. Symlinks and reparse points are skipped so it cannot loop,
    // and inaccessible folders are skipped rather than stopping the count.
    static long DirSize(string path, CancellationToken ct)
    {
        long total = 0;
        try
        {
            var dir = new DirectoryInfo(path);
            // A folder that is itself a reparse point counts as 0. The enumeration options below
            // also skip reparse points found deeper in the tree.
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return 0;
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var f in dir.EnumerateFiles("*", opts))
            {
                // On cancellation the loop stops and the partial total is returned rather than an
                // exception.
                if (ct.IsCancellationRequested) break;
                total += f.Length;
            }
        }
        catch { }
        // If the folder cannot be read, the bytes counted before the error are still returned.
        return total;
    }
}
