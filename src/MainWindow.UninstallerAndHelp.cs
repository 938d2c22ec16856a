/*
 * Runs the internet speed test and shows its result in the toolbox, moves files and folders to the
 * Recycle Bin, builds the uninstaller page, and builds the help page. The uninstaller pages share
 * the fields progs, progSearch, progStatus, progList and leftoverHost. BuildUninstall creates the
 * controls, LoadPrograms fills progs from the engine's "programs-full" query, and ShowPrograms
 * redraws the filtered rows. An Uninstall button leads to UninstallProgram, which runs the stored
 * command, waits for the entry to leave the list, and then calls ShowLeftovers. ShowLeftovers
 * offers the leftover folders and sends the ticked ones to Recycle.
 */
using System.IO;

namespace CareDesk;

/// <summary>Speed test, uninstaller and help pages.</summary>
public partial class MainWindow : Window
{
    async Task RunSpeedTest()
    {
        // Clears any earlier toolbox message before the test starts, then replaces the toolbox
        // contents with a loading panel.
        toolboxStatus.Text = "";
        // The token cancels by itself after 75 seconds. Its Cancel method is also passed to the
        // loading panel, so the test can be stopped early. The using statement disposes the source
        // when the method ends.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(75));
        var loading = Ui.Loading("Starting the speed test...", cts.Cancel);
        toolboxHost.Children.Clear();
        toolboxHost.Children.Add(loading);
        // Progress messages go through Dispatcher.Invoke, so the status line is updated on the UI
        // thread whichever thread calls the callback.
        var result = await SpeedTest.Run(s => Dispatcher.Invoke(() => statusText.Text = s), cts.Token);
        toolboxHost.Children.Clear();

        var w = new StackPanel();
        w.Children.Add(Ui.T("Internet speed test", 16, "Text", true));
        // A non-null Error replaces the figures entirely: only the heading and an amber message
        // are shown, and nothing is logged.
        if (result.Error != null)
        {
            var err = Ui.T(result.Error, 14, "Amber");
            err.Margin = new Thickness(0, 8, 0, 0);
            w.Children.Add(err);
        }
        else
        {
            var grid = new Grid { Margin = new Thickness(0, 14, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Each tuple holds the figure text, its caption and a brush key. The "0.0" format
            // gives one decimal place, so 87.46 Mbps shows as "87.5 Mbps". The "0" format rounds
            // the ping to whole milliseconds, so 23.6 shows as "24 ms".
            var figures = new[]
            {
                (result.DownMbps.ToString("0.0") + " Mbps", "Download", "Green"),
                (result.UpMbps.ToString("0.0") + " Mbps", "Upload", "Blue"),
                (result.PingMs.ToString("0") + " ms", "Response time", "Amber"),
            };
            // Puts the three figures into the grid's three columns in array order: download,
            // upload, response time.
            for (int i = 0; i < 3; i++)
            {
                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = figures[i].Item1, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Ui.R(figures[i].Item3) });
                col.Children.Add(new TextBlock { Text = figures[i].Item2, FontSize = 13, Foreground = Ui.R("Muted") });
                Grid.SetColumn(col, i);
                grid.Children.Add(col);
            }
            w.Children.Add(grid);
            var note = Ui.T("Measured against Cloudflare's public test servers. Compare the download figure with the speed your " +
                "broadband package promises; on Wi-Fi expect noticeably less than on a cable. Other devices using the internet at " +
                "the same time lower the result.", 13, "Muted");
            note.Margin = new Thickness(0, 8, 0, 0);
            w.Children.Add(note);
            Log.Write($"Speed test: {result.DownMbps:0.0} Mbps down, {result.UpMbps:0.0} Mbps up, {result.PingMs:0} ms");
        }
        var card = Ui.Card(w);
        toolboxHost.Children.Add(card);
        // The reveal animation runs only when shotDir is null. When shotDir is set, the card
        // appears at once.
        if (shotDir == null) Ui.Reveal(card, 14, 260);
    }

    /// <summary>
    /// Returns true once the item is in the Recycle Bin and false on any exception. The caller
    /// counts the true results to report how many paths were moved. Errors are logged instead of
    /// thrown, so one failed path does not stop the others.
    /// </summary>
    static bool Recycle(string path)
    {
        try
        {
            // A path that is not an existing directory is passed to DeleteFile. If that path does
            // not exist either, DeleteFile throws, and the method logs the error and returns
            // false.
            if (Directory.Exists(path))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            else
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            Log.Write("Moved to the Recycle Bin: " + path);
            return true;
        }
        catch (Exception ex) { Log.Write("Could not recycle " + path + ": " + ex.Message); return false; }
    }

    // ---------- uninstaller ----------

    FrameworkElement BuildUninstall()
    {
        // The header's Refresh button runs LoadPrograms. While it runs, the button shows
        // "Reading...".
        var page = Page("Uninstaller",
            "Remove a program with its own uninstaller, then let CareDesk look for the folders it left behind. " +
            "Nothing is removed until you confirm.",
            out var col,
            ABtn("Refresh list", "Ghost", "Reading...", LoadPrograms));
        // progSearch, progStatus, leftoverHost and progList are fields, not locals, because
        // LoadPrograms, ShowPrograms and ShowLeftovers write to them later.
        progSearch = new TextBox { FontSize = 14, Padding = new Thickness(12, 9, 12, 9), Background = Ui.R("Card"),
                                   Foreground = Ui.R("Text"), BorderBrush = Ui.R("GhostLine"), CaretBrush = Ui.R("Text"),
                                   Margin = new Thickness(0, 0, 0, 10), ToolTip = "Type part of a program's name" };
        // Gives the search box a name for screen readers, since its visible label is a separate
        // text block.
        System.Windows.Automation.AutomationProperties.SetName(progSearch, "Search programs");
        // The list is filtered again on every keystroke from the progs list already in memory.
        // Typing does not query the engine again.
        progSearch.TextChanged += (_, _) => ShowPrograms();
        var searchLabel = Ui.T("Search", 12, "Muted", true);
        searchLabel.Margin = new Thickness(2, 0, 0, 5);
        col.Children.Add(searchLabel);
        col.Children.Add(progSearch);
        progStatus = Ui.T("", 13, "Muted");
        progStatus.Margin = new Thickness(2, 0, 0, 10);
        col.Children.Add(progStatus);
        // The leftover results sit above the program list, so they appear near the top of the page
        // after an uninstall.
        leftoverHost = new StackPanel();
        col.Children.Add(leftoverHost);
        progList = new StackPanel();
        col.Children.Add(progList);
        return page;
    }

    async Task LoadPrograms()
    {
        // Shows a loading placeholder in place of the old rows until the engine returns.
        progList.Children.Clear();
        progList.Children.Add(Ui.Loading("Reading the list of installed programs...", null));
        var rows = await eng.Run("programs-full");
        // Each JSON row becomes a Prog with name, publisher, version, size in bytes, install date
        // text, uninstall command and install location. The list is sorted by name, which is the
        // order ShowPrograms keeps.
        progs = rows.EnumerateArray().Select(e => new Prog(
            e.GetProperty("name").ToString(), e.GetProperty("publisher").ToString(), e.GetProperty("version").ToString(),
            e.GetProperty("bytes").GetDouble(), e.GetProperty("installed").ToString(),
            e.GetProperty("uninstall").ToString(), e.GetProperty("location").ToString()))
            .OrderBy(p => p.Name).ToList();
        ShowPrograms();
    }

    void ShowPrograms()
    {
        progList.Children.Clear();
        // An empty query after trimming matches every program. Otherwise a program matches when
        // its name or its publisher contains the text, ignoring case.
        string q = progSearch.Text.Trim();
        var shown = progs.Where(p => q == "" || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || p.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // The count covers every match, even matches past the 150-row limit. For example, 212
        // matches show "212 of 212" but draw only 150 rows, followed by the notice at the end.
        progStatus.Text = $"{shown.Count} of {progs.Count} installed programs shown.";
        foreach (var p in shown.Take(150))
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = p.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.R("Text"),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = p.Name });
            info.Children.Add(new TextBlock
            {
                Text = string.Join("   |   ", new[] { p.Publisher, p.Version == "" ? "" : "version " + p.Version,
                    p.Installed == "" ? "" : "installed " + p.Installed }.Where(x => x != "")),
                FontSize = 12, Foreground = Ui.R("Muted"), Margin = new Thickness(0, 2, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis
            });
            grid.Children.Add(info);
            // A size of zero or less leaves the size column blank.
            var size = new TextBlock { Text = p.Bytes > 0 ? Engine.SizeText(p.Bytes) : "", FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.R("Text"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(size, 1);
            grid.Children.Add(size);
            // Each button's handler captures the Prog for its own row, because the foreach
            // variable is a new variable on each iteration.
            var u = ABtn("Uninstall...", "Ghost", "Working...", () => UninstallProgram(p));
            u.MinHeight = 34; u.Padding = new Thickness(14, 5, 14, 5);
            Grid.SetColumn(u, 2);
            grid.Children.Add(u);
            var row = Ui.Card(grid, 12);
            row.Margin = new Thickness(0, 0, 0, 6);
            progList.Children.Add(row);
        }
        if (shown.Count > 150)
            progList.Children.Add(Ui.T("Showing the first 150. Type in the search box to narrow the list.", 13, "Muted"));
    }

    async Task UninstallProgram(Prog p)
    {
        // The confirmation lists the exact uninstall command, so the user sees what will run
        // before anything starts.
        if (!Dialog.Confirm(this, "Uninstall " + p.Name + "?",
            "This starts the program's own uninstaller. Follow any windows it opens and wait for it to finish. " +
            "Afterwards CareDesk looks for folders it left behind and shows them to you; nothing more is removed without asking.",
            new[] { p.Uninstall }, "Start the uninstaller"))
            return;
        string cmd = p.Uninstall.Trim();
        // MsiExec's /I switch installs and /X removes. A command stored as "MsiExec.exe /I{...}"
        // therefore becomes "MsiExec.exe /X{...}", so it removes the product and does not install
        // it again. Commands that do not start with MsiExec run as stored.
        if (cmd.StartsWith("MsiExec", StringComparison.OrdinalIgnoreCase))
            cmd = System.Text.RegularExpressions.Regex.Replace(cmd, @"/I\s*\{", "/X{", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        Log.Write("Uninstaller started: " + p.Name);
        statusText.Text = "Waiting for " + p.Name + "'s uninstaller to finish...";
        try
        {
            // The whole stored command line is handed to cmd.exe inside outer quotes, so any
            // quotes and arguments the command already has are parsed by cmd as they would be in a
            // shell.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { UseShellExecute = false, CreateNoWindow = true };
            using var proc = System.Diagnostics.Process.Start(psi)!;
            // This wait ends when cmd.exe exits. The polling loop below then checks whether the
            // program is actually gone.
            await proc.WaitForExitAsync();
        }
        catch (Exception ex) { Dialog.Info(this, "Could not start the uninstaller", ex.Message); return; }

        // Wait until the entry disappears from the list (some uninstallers relaunch themselves or keep a helper alive).
        bool gone = false;
        // Queries the list at most 20 times, 1.5 seconds apart, which gives about 30 seconds after
        // the process exits. The check compares names exactly, so an entry that was renamed also
        // counts as gone.
        for (int i = 0; i < 20 && !gone; i++)
        {
            await Task.Delay(1500);
            var rows = await eng.Run("programs-full");
            gone = !rows.EnumerateArray().Any(e => e.GetProperty("name").ToString() == p.Name);
        }
        // The page list is reloaded whatever the outcome, so it matches the current state.
        await LoadPrograms();
        if (!gone)
        {
            Dialog.Info(this, "Still installed", p.Name + " is still on the list, so its uninstaller was cancelled, is still running, or needs a restart. CareDesk has not removed anything.");
            return;
        }
        Log.Write("Uninstalled: " + p.Name);
        // Only a confirmed removal leads to the leftover search. The search uses the program's
        // name and its recorded install location.
        await ShowLeftovers(p.Name, p.Location);
    }

    async Task ShowLeftovers(string name, string location)
    {
        statusText.Text = "Looking for folders left behind...";
        // The engine gets the name and the location as one argument, joined with a "|" between
        // them.
        var res = await eng.Run("leftovers", name + "|" + location);
        var found = res.EnumerateArray().Select(e => (path: e.GetProperty("path").ToString(), bytes: e.GetProperty("bytes").GetDouble())).ToList();
        // Replaces any earlier leftover card, so only the latest uninstall's results are shown.
        leftoverHost.Children.Clear();
        var col = new StackPanel();
        col.Children.Add(Ui.T(name + " has been uninstalled", 16, "Text", true));
        if (found.Count == 0)
        {
            var none = Ui.T("No leftover folders were found.", 13, "Muted");
            none.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(none);
            leftoverHost.Children.Add(Ui.Card(col));
            return;
        }
        var intro = Ui.T("These folders were left behind. They may hold your settings or saved work for that program, so only remove them " +
            "if you will not want them again. Ticked folders go to the Recycle Bin, where they can be restored.", 13, "Muted");
        intro.Margin = new Thickness(0, 6, 0, 10);
        col.Children.Add(intro);
        var boxes = new List<(CheckBox cb, string path)>();
        foreach (var f in found)
        {
            // Every box starts unticked, so the user must choose each folder before anything can
            // be removed.
            var cb = new CheckBox { IsChecked = false, Margin = new Thickness(0, 5, 0, 5),
                Content = new TextBlock { Text = f.path + "   (" + Engine.SizeText(f.bytes) + ")", FontSize = 13, Foreground = Ui.R("Text"), TextWrapping = TextWrapping.Wrap } };
            // Each box is stored with its path, so the click handler can read the ticked paths
            // without parsing the box labels.
            boxes.Add((cb, f.path));
            col.Children.Add(cb);
        }
        var remove = Ui.Btn("Move ticked folders to the Recycle Bin...", "Ghost", () =>
        {
            var chosen = boxes.Where(b => b.cb.IsChecked == true).Select(b => b.path).ToList();
            // Clicking with nothing ticked does nothing and shows no dialog.
            if (chosen.Count == 0) return;
            if (!Dialog.Confirm(this, "Move these folders to the Recycle Bin?", "You can restore them from the Recycle Bin if you change your mind.", chosen, "Move to Recycle Bin")) return;
            // Calls Recycle on each chosen path in turn and counts the successes, which gives the
            // "done of total" figure in the message.
            int done = chosen.Count(Recycle);
            // The leftover card is removed after an attempt even if some folders failed to move.
            // The failures are recorded in the log.
            leftoverHost.Children.Clear();
            Dialog.Info(this, "Done", $"{done} of {chosen.Count} folder(s) moved to the Recycle Bin.");
        });
        remove.HorizontalAlignment = HorizontalAlignment.Left;
        remove.Margin = new Thickness(0, 12, 0, 0);
        col.Children.Add(remove);
        var card = Ui.Card(col);
        // A green border marks the card as the result of a finished uninstall.
        card.BorderBrush = Ui.R("Green");
        leftoverHost.Children.Add(card);
    }

    FrameworkElement BuildHelp()
    {
        var page = Page("Help", "Short answers to the questions people ask most.", out var col);
        // Each tuple is a question and its answer, shown in array order. The answers describe how
        // other pages behave, so they need editing by hand when those pages change.
        var items = new[] {
            ("How do I know CareDesk is doing something?",
             "Look at the bar along the bottom of the window. A spinning ring and a line of text mean it is working; \"Ready\" with a green dot means it has finished. The button you pressed also shows a spinner and cannot be pressed twice."),
            ("Will CareDesk delete anything without asking?",
             "No. Every clean-up, repair and switch shows exactly what it will do and waits for you to confirm. The health check, disk space map, duplicate finder and toolbox only read information."),
            ("What should I do first?",
             "Open Home and press Run health check. Then read the items marked Problem and Check: each one says what it means and what to do, and most have a button that takes you to the right place."),
            ("What does the health score mean?",
             "It starts at 100. Each problem takes off 12 and each thing to check takes off 4. When you have sorted something out, press Mark as dealt with on that item so it stops counting. It comes back by itself if the problem happens again."),
            ("Which clean-up should I use?",
             "Quick clean is safe to run any time. Full clean also clears browser caches and Windows Update leftovers. Full service adds Windows' own repairs and takes up to an hour, so run it when the PC is misbehaving or every few months."),
            ("Why does it ask for administrator rights?",
             "Windows only lets administrators read crash records, drive health and temperatures, and run its repair tools. If you choose No, CareDesk opens in limited mode with those parts switched off."),
            ("What is a restore point?",
             "A snapshot of Windows settings and drivers. If a repair or update makes things worse, System Restore can put Windows back to that point. Your documents and photos are not affected either way."),
            ("My antivirus warned about CareDesk.",
             "CareDesk reads low-level information (crash records, temperature sensors) and runs Windows repair commands, which some antivirus products treat as unusual for a new program. It sends nothing over the internet except when you check for app updates or run the speed test."),
            ("The temperatures are missing.",
             "They need full access, and a small sensor driver that some PCs or antivirus products block. Everything else works without them."),
            ("How do I undo something?",
             "Start-up switches can be turned back on from the same page. Files removed with the duplicate finder, large-file list or uninstaller go to the Recycle Bin. Clean-ups cannot be undone, which is why they always ask first. Repairs can be undone with System Restore if you ticked the restore point box."),
            ("What does the Privacy page remove?",
             "Only cookies from known advertising and analytics companies, plus the visitor-number cookies that analytics tools leave on ordinary websites. It leaves every other cookie alone, so you stay signed in. The browser has to be closed, because an open browser locks its cookie file. CareDesk takes a safety copy first and puts it back if anything goes wrong. It does not block websites or change browser settings."),
            ("What is a security update on the App updates page?",
             "An update for a program that touches the internet or that other programs run on: web browsers, runtimes, PDF readers and similar. Those are the ones worth installing promptly. Ignore hides a program from the list until you press Stop ignoring. Automatic security updates are off unless you switch them on in Settings."),
            ("I keep getting pop-ups by the clock saying my PC is infected.",
             "Those are almost always notifications from a website that was allowed to send them, not a real virus warning. Open Privacy, scroll to Websites allowed to send notifications, and remove any you do not recognise. Close the browser first."),
            ("What are the quick fixes?",
             "On the Repair tools page: one-press fixes for a stuck printer, no sound, a search box that finds nothing, a wrong clock, a dropped network connection and a broken Microsoft Store. Each restarts a Windows service or runs a standard Windows command, and tells you first what it will do."),
            ("Where is the record of what it did?",
             "Toolbox, then Activity log. The log files themselves are in " + Log.Folder + ".")
        };
        // Each question and answer becomes its own card: the question in bold above the muted
        // answer text.
        foreach (var (q, a) in items)
        {
            var w = new StackPanel();
            w.Children.Add(Ui.T(q, 15, "Text", true));
            var t = Ui.T(a, 14, "Muted");
            t.Margin = new Thickness(0, 6, 0, 0);
            w.Children.Add(t);
            col.Children.Add(Ui.Card(w, 18));
        }
        return page;
    }
}
