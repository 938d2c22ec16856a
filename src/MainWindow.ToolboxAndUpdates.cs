/*
 * Fills the window's toolbox area with the activity log and a crash analysis, saves the latest
 * health results as an HTML page, runs the winget app-updates page, and holds static id lists,
 * repair steps and small UI helpers. The update flow shares state across its methods. BuildUpdates
 * creates the controls and keeps them in fields. CheckUpdates asks the engine for "updates-list"
 * and fills updateFound. RenderUpdates turns updateFound into cards and updateRows entries, and
 * runs again after each ignore change. UpdateSelected runs winget for each ticked entry and then
 * checks again. SaveReport depends on lastHealth, and runs the health check first when those
 * results are missing or more than 30 minutes old.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace CareDesk
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------
        // Activity log and crash analysis, shown in the toolbox.
        // ---------------------------------------------------------
        private Task ShowLog()
        {
            // The table takes the last 200 entries from Log.Tail; TableView gets null for its
            // other two arguments.
            var table = new TableData
            {
                Title = "Activity log",
                Columns = new[] { "When", "What CareDesk did" },
                Rows = Log.Tail(200),
                Note = "The most recent 200 entries, newest first. The full log files are kept in " + Log.Folder
            };
            // Clearing first makes the log table the only content in the toolbox.
            toolboxHost.Children.Clear();
            toolboxHost.Children.Add(TableView(table, null, null));

            // Creating the folder before starting explorer means there is always a folder to open,
            // even before anything has been logged. The empty catch makes a failure do nothing
            // instead of raising from the click handler.
            var open = Ui.Btn("Open the log folder", "Ghost", () =>
            {
                try
                {
                    Directory.CreateDirectory(Log.Folder);
                    // The quotes keep a folder path with spaces as a single explorer argument.
                    Process.Start("explorer.exe", "\"" + Log.Folder + "\"");
                }
                catch { }
            });
            open.HorizontalAlignment = HorizontalAlignment.Left;
            toolboxHost.Children.Add(open);
            // No work is awaited, so a completed task meets the Task signature that the other
            // toolbox actions share.
            return Task.CompletedTask;
        }

        private async Task CrashAnalysis()
        {
            // Without admin rights it returns before the toolbox is touched, so the previous view
            // stays on screen.
            if (!Engine.IsAdmin)
            {
                Dialog.Info(this, "Needs full access", "Windows only lets administrators open the crash records. Use Restart with full access at the top of the window.", null);
                return;
            }
            toolboxHost.Children.Clear();
            toolboxHost.Children.Add(Ui.Loading("Reading the blue screen records...", null));

            // The dump files are parsed on a worker thread so the loading view stays responsive;
            // the await resumes on the UI thread, which updates toolboxHost.
            List<CrashInfo> crashes = await Task.Run(() => Minidump.ReadAll());

            var table = new TableData
            {
                Title = "Crash analysis",
                Columns = new[] { "When", "Stop code", "Driver involved", "About that driver", "Also on the crash stack" },
                Note = "Read from the blue screen records in " + Minidump.Folder + ". The driver named is the first non-Microsoft driver found on the crash stack: a strong suspect, not proof. If the same driver appears in several crashes, update or remove it."
            };
            foreach (CrashInfo c in crashes)
            {
                // The format gives the day with no leading zero, a short month name and 24-hour
                // time.
                string when = c.When.ToString("d MMM yyyy HH:mm");
                // A record that could not be parsed still gets a row, with its error in the fourth
                // column, so every record read appears once.
                if (c.Error != null)
                {
                    table.Rows.Add(new[] { when, "", "Could not read", c.Error, "" });
                }
                else
                {
                    // The stop code is shown in hex, so 59 becomes "0x3B". An empty Suspect
                    // produces the hardware wording. The last column shows at most six other stack
                    // names and leaves out the suspect so it is not listed twice.
                    table.Rows.Add(new[]
                    {
                        when,
                        "0x" + c.Code.ToString("X"),
                        c.Suspect == "" ? "None (Windows components only)" : c.Suspect,
                        c.Suspect == "" ? "Points towards memory or other hardware" : c.SuspectDetail,
                        string.Join(", ", c.OnStack.Where(s => s != c.Suspect).Take(6))
                    });
                }
            }
            // With no records, the explanatory note is replaced, because there is nothing for it
            // to describe.
            if (crashes.Count == 0)
                table.Note = "No blue screen records were found in " + Minidump.Folder + ". Either there have been no blue screens, or the records were cleaned away.";

            // This clearing removes the loading placeholder added before the read.
            toolboxHost.Children.Clear();
            toolboxHost.Children.Add(TableView(table, null, null));
        }

        // ---------------------------------------------------------
        // Health report, saved as a web page in Documents.
        // ---------------------------------------------------------
        private async Task SaveReport()
        {
            // Health results are reused only while they are 30 minutes old or less. Results taken
            // at 10:00 are reused at 10:30 but run again at 10:31, so the report reflects the
            // current state.
            if (lastHealth == null || (DateTime.Now - lastHealthAt).TotalMinutes > 30)
            {
                toolboxStatus.Text = "Running the health check first...";
                await RunHealth();
            }
            // The status is cleared on both paths, whether or not a fresh check ran.
            toolboxStatus.Text = "";

            // The time stamp has no colons because Windows file names cannot contain them. Two
            // saves in the same minute share one name, and WriteAllText replaces the earlier file.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"CareDesk report {DateTime.Now:yyyy-MM-dd HHmm}.html");
            // UTF-8 matches the charset declared in the page's meta tag.
            File.WriteAllText(path, ReportHtml(), Encoding.UTF8);
            Log.Write("Saved report: " + path);
            Dialog.Info(this, "Report saved", "The report was saved to your Documents folder. It opens in any web browser and contains no passwords.", new[] { path });
            ShowInFolder(path);
        }

        /// <summary>
        /// Needs lastHealth to be non-null, because it is dereferenced without a check; SaveReport
        /// makes sure of this first. The page is self-contained, with inline CSS and no outside
        /// files.
        /// </summary>
        private string ReportHtml()
        {
            // Every piece of text from the health items goes through H, so characters such as <
            // and & cannot break the markup. Null becomes empty, and newlines become line breaks.
            string H(string s) => WebUtility.HtmlEncode(s ?? "").Replace("\n", "<br>");

            var sb = new StringBuilder();
            // The CSS classes bad, warn, ok and info are chosen by the item's Status string, which
            // is inserted as a class name further down.
            sb.Append("<!doctype html><html lang=\"en-GB\"><head><meta charset=\"utf-8\"><title>CareDesk report</title><style>body{font:15px/1.5 Segoe UI,Arial,sans-serif;max-width:900px;margin:32px auto;padding:0 20px;color:#111}h1{margin-bottom:0}h2{margin-top:32px;border-bottom:2px solid #ddd;padding-bottom:4px}.i{border:1px solid #ddd;border-left-width:6px;border-radius:6px;padding:12px 16px;margin:10px 0}.bad{border-left-color:#dc2626}.warn{border-left-color:#d97706}.ok{border-left-color:#16a34a}.info{border-left-color:#0284c7}.s{font-weight:600;font-size:12px;text-transform:uppercase;letter-spacing:.04em}.d{font:13px/1.5 Consolas,monospace;color:#444;margin-top:8px}.a{background:#f4f6f8;border-radius:6px;padding:8px 12px;margin-top:8px}</style></head><body>");
            // The header counts only the "bad" and "warn" statuses; other statuses are left out of
            // the summary.
            sb.Append($"<h1>CareDesk report</h1><p>{H(Environment.MachineName)} &middot; {lastHealthAt:d MMMM yyyy HH:mm} &middot; {lastHealth.Count(i => i.Status == "bad")} problem(s), {lastHealth.Count(i => i.Status == "warn")} to check</p>");

            // Sections follow the order of Engine.Groups. An item whose Group is not in that list
            // is not written to the report.
            foreach (string g in Engine.Groups)
            {
                sb.Append($"<h2>{H(Engine.GroupTitles[g])}</h2>");
                // OrderBy is a stable sort, so items with equal Rank keep their order from
                // lastHealth.
                foreach (HealthItem h in lastHealth.Where(i => i.Group == g).OrderBy(i => Rank(i.Status)))
                {
                    // Status picks both the border colour class and the label through Look.
                    sb.Append($"<div class=\"i {h.Status}\"><div class=\"s\">{Look(h.Status).Label}</div><strong>{H(h.Title)}</strong><div>{H(h.Summary)}</div>");
                    if (!string.IsNullOrWhiteSpace(h.Advice))
                        sb.Append($"<div class=\"a\"><strong>What to do:</strong> {H(h.Advice)}</div>");
                    if (!string.IsNullOrWhiteSpace(h.Detail))
                        sb.Append($"<div class=\"d\">{H(h.Detail)}</div>");
                    sb.Append("</div>");
                }
            }
            sb.Append("</body></html>");
            return sb.ToString();
        }

        // ---------------------------------------------------------
        // App updates through winget.
        // ---------------------------------------------------------
        private static readonly Regex WingetId = new Regex(@"^[\w.+\-]+$");

        /// <summary>
        /// Must run before CheckUpdates, RenderUpdates or UpdateSelected, because those use the
        /// updateBtn, updateStatus and updateList fields it assigns here.
        /// </summary>
        private FrameworkElement BuildUpdates()
        {
            var check = ABtn("Check for updates", "Ghost", "Checking...", CheckUpdates);
            updateBtn = ABtn("Update selected...", "Primary", "Updating...", UpdateSelected);
            // Stays disabled until UpdateUpdateTotal sees a ticked row.
            updateBtn.IsEnabled = false;

            // Page hands back its content panel through body, and everything below is added to it.
            var page = Page("App updates", "Lists installed programs that have a newer version available, using Windows' own package manager (winget). Out-of-date programs are a common cause of crashes and security holes.", out StackPanel body, new UIElement[] { check, updateBtn });

            updateStatus = Ui.T("", 13, "Muted", false);
            updateStatus.Margin = new Thickness(2, 0, 0, 10);
            body.Children.Add(updateStatus);

            updateList = new StackPanel();
            body.Children.Add(updateList);
            // This placeholder stays until the first check clears updateList.
            updateList.Children.Add(Empty("Press Check for updates. It asks Microsoft's package catalogue which of your programs have newer versions, and takes about 15 seconds."));

            body.Children.Add(Section("Output"));
            body.Children.Add(updateConsole.Root);
            return page;
        }

        async Task CheckUpdates()
        {
            // Disabled straight away because the current rows are about to be replaced.
            updateBtn.IsEnabled = false;
            updateStatus.Text = "";
            updateList.Children.Clear();
            updateList.Children.Add(Ui.Loading("Asking the package catalogue for newer versions...", null));
            // The reply is read as JSON: an "ok" flag, and either an "error" value or a "rows"
            // array of string arrays.
            var r = await eng.Run("updates-list", null);
            // Cleared after the run, so a failed check leaves updateFound empty; updateRows is
            // also cleared on failure so no stale checkboxes stay selectable.
            updateFound.Clear();
            if (!r.GetProperty("ok").GetBoolean())
            {
                updateList.Children.Clear();
                updateRows.Clear();
                updateList.Children.Add(Empty(r.GetProperty("error").ToString()));
                return;
            }
            foreach (var row in r.GetProperty("rows").EnumerateArray())
            {
                var cells = row.EnumerateArray().Select(x => x.ToString()).ToArray();
                // Rows with fewer than four cells are dropped. Cells 0 to 3 are the name, the
                // winget id, the installed version and the available version, as used in
                // RenderUpdates.
                if (cells.Length >= 4) updateFound.Add(cells);
            }
            RenderUpdates();
            // This count includes ignored programs, because it is taken from updateFound before
            // any filtering.
            Log.Write($"App updates check: {updateFound.Count} available, {updateFound.Count(v => UpdateRules.IsSecurity(v[1]))} of them security updates");
        }

        /// <summary>
        /// Rebuilds the whole list from updateFound without asking winget again, so it is cheap to
        /// call after each ignore change. Every checkbox starts unticked, so ticks made before a
        /// rebuild are lost.
        /// </summary>
        private void RenderUpdates()
        {
            updateList.Children.Clear();
            updateRows.Clear();
            // The button is disabled because all the new rows start unticked.
            updateBtn.IsEnabled = false;

            // Ignore entries are keyed by winget id (v[1]), not by display name.
            var ignored = UpdateRules.Ignored;
            // Descending on a bool puts security updates first, then each part sorts by name. For
            // example, A (normal), B (security) and C (security) show as B, C, A.
            var shown = updateFound
                .Where(v => !ignored.Contains(v[1]))
                .OrderByDescending(v => UpdateRules.IsSecurity(v[1]))
                .ThenBy(v => v[0])
                .ToList();
            var hidden = updateFound
                .Where(v => ignored.Contains(v[1]))
                .OrderBy(v => v[0])
                .ToList();
            int security = shown.Count(v => UpdateRules.IsSecurity(v[1]));

            // The bulk buttons appear only when there is more than one row to act on.
            if (shown.Count > 1)
            {
                var bulk = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
                // Shown only when the list mixes security and other updates. The handler also
                // unticks every row that is not a security update.
                if (security > 0 && security < shown.Count)
                {
                    bulk.Children.Add(Small("Tick security updates", () =>
                    {
                        foreach (var r in updateRows)
                            r.Box.IsChecked = UpdateRules.IsSecurity(r.Id);
                    }));
                }
                var tickAll = Small("Tick all", () =>
                {
                    foreach (var r in updateRows)
                        r.Box.IsChecked = true;
                });
                // The left margin applies only when the security button comes before it.
                if (bulk.Children.Count > 0)
                    tickAll.Margin = new Thickness(10, 0, 0, 0);
                bulk.Children.Add(tickAll);

                var untickAll = Small("Untick all", () =>
                {
                    foreach (var r in updateRows)
                        r.Box.IsChecked = false;
                });
                untickAll.Margin = new Thickness(10, 0, 0, 0);
                bulk.Children.Add(untickAll);
                updateList.Children.Add(bulk);
            }

            foreach (string[] v in shown)
            {
                bool isSecurity = UpdateRules.IsSecurity(v[1]);

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var tick = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 0)
                };
                // Screen readers announce each checkbox with its program name.
                AutomationProperties.SetName(tick, "Update " + v[0]);
                // Both events recompute the button state. Bulk buttons set IsChecked in code, and
                // that raises these events as well.
                tick.Checked += (_, _) => UpdateUpdateTotal();
                tick.Unchecked += (_, _) => UpdateUpdateTotal();
                grid.Children.Add(tick);

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(info, 1);
                var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
                var name = Ui.T(v[0], 14, "Text", true);
                name.VerticalAlignment = VerticalAlignment.Center;
                titleLine.Children.Add(name);
                if (isSecurity)
                {
                    var pill = Ui.Pill("Security update", "Amber");
                    pill.Margin = new Thickness(12, 0, 0, 0);
                    pill.VerticalAlignment = VerticalAlignment.Center;
                    titleLine.Children.Add(pill);
                }
                info.Children.Add(titleLine);
                info.Children.Add(new TextBlock { Text = v[1], FontSize = 12, Foreground = Ui.R("Muted"), Margin = new Thickness(0, 2, 0, 0) });
                grid.Children.Add(info);

                var versions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(versions, 2);
                versions.Children.Add(new TextBlock { Text = v[2], FontSize = 13, Foreground = Ui.R("Muted"), VerticalAlignment = VerticalAlignment.Center });
                versions.Children.Add(Ui.Icon("\uE72A", 12, "Muted"));
                ((FrameworkElement)versions.Children[1]).Margin = new Thickness(10, 0, 10, 0);
                versions.Children.Add(new TextBlock { Text = v[3], FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.R("Green"), VerticalAlignment = VerticalAlignment.Center });
                grid.Children.Add(versions);

                // Saving the id and rebuilding at once moves the program to the Ignored section.
                var ignore = Small("Ignore", () =>
                {
                    UpdateRules.SetIgnored(v[1], true);
                    Log.Write("App updates: now ignoring " + v[0]);
                    RenderUpdates();
                });
                ignore.Margin = new Thickness(18, 0, 0, 0);
                ignore.ToolTip = "Stop offering updates for this program";
                Grid.SetColumn(ignore, 3);
                grid.Children.Add(ignore);
                AutomationProperties.SetName(ignore, "Ignore updates for " + v[0]);

                updateList.Children.Add(Ui.Card(grid, 14));
                // The entry order (Box, Name, Id, Current, Available) is what the bulk handlers,
                // UpdateUpdateTotal and UpdateSelected read by name.
                updateRows.Add((tick, v[0], v[1], v[2], v[3]));
            }

            // The wording tells apart "everything is current" and "only ignored programs are
            // left".
            if (shown.Count == 0)
                updateList.Children.Add(Empty(hidden.Count > 0 ? "Nothing to update apart from the programs you chose to ignore." : "Everything winget knows about is up to date."));

            // Ignored programs are listed without checkboxes and are not added to updateRows, so
            // they can never be selected for updating.
            if (hidden.Count > 0)
            {
                updateList.Children.Add(Section("Ignored"));
                foreach (string[] v in hidden)
                {
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    info.Children.Add(Ui.T(v[0], 14, "Muted", true));
                    info.Children.Add(new TextBlock { Text = v[2] + "  to  " + v[3] + "  (not offered)", FontSize = 12, Foreground = Ui.R("Muted"), Margin = new Thickness(0, 2, 0, 0) });
                    grid.Children.Add(info);

                    var unignore = Small("Stop ignoring", () =>
                    {
                        UpdateRules.SetIgnored(v[1], false);
                        Log.Write("App updates: no longer ignoring " + v[0]);
                        RenderUpdates();
                    });
                    Grid.SetColumn(unignore, 1);
                    grid.Children.Add(unignore);

                    updateList.Children.Add(Ui.Card(grid, 14));
                }
            }

            updateStatus.Text = shown.Count == 0
                ? "Checked at " + DateTime.Now.ToString("HH:mm") + "."
                : $"{shown.Count} update(s) available"
                  + (security > 0 ? $", {security} of them security updates, listed first" : "")
                  + ". Tick the ones you want. Programs not in Microsoft's catalogue are not listed.";
        }

        /// <summary>
        /// Enables the update button when at least one row is ticked. IsChecked is a nullable bool,
        /// so == true treats null as unticked.
        /// </summary>
        private void UpdateUpdateTotal()
        {
            updateBtn.IsEnabled = updateRows.Any(r => r.Box.IsChecked == true);
        }

        private async Task UpdateSelected()
        {
            var sel = updateRows.Where(r => r.Box.IsChecked == true).ToList();
            // With nothing ticked it returns quietly, although the button is normally disabled in
            // that case.
            if (sel.Count == 0) return;

            // Only one console job may run at a time, so the request is turned away rather than
            // queued.
            if (ConsolePanel.Running)
            {
                Dialog.Info(this, "One at a time", "Another job is still running. Wait for it to finish first.", null);
                return;
            }
            // The confirmation lists each ticked program with its current and new version.
            if (!Dialog.Confirm(this, $"Update {sel.Count} program(s)?",
                    "CareDesk will ask winget to download each update from the program's publisher and install it quietly, accepting the publisher's licence terms on your behalf. Close the programs being updated first. Some updates may ask Windows for permission.",
                    sel.Select(r => $"{r.Name}:  {r.Current}  to  {r.Available}"), "Update", false))
                return;

            int done = 0, failed = 0, n = 0;
            foreach (var row in sel)
            {
                n++;
                statusText.Text = $"Updating {row.Name} ({n} of {sel.Count})...";
                // The id must fully match WingetId (letters, digits, underscore, dot, plus,
                // hyphen) before it goes inside the quoted argument. A null or non-matching id
                // counts as failed and never reaches winget, because && stops at the first false.
                // Only exit code 0 counts as success. The last argument is false for the first
                // package and true for the rest.
                bool ok = WingetId.IsMatch(row.Id ?? "")
                    && await updateConsole.Run("Updating " + row.Name, "winget.exe",
                        "upgrade --id \"" + row.Id + "\" --exact --source winget --silent --accept-package-agreements --accept-source-agreements --disable-interactivity",
                        false, n > 1) == 0;
                if (ok) done++;
                else failed++;
            }
            Log.Write($"App updates: {done} updated, {failed} failed");

            statusText.Text = "Giving Windows a moment to record the new versions...";
            // After a six-second pause, CheckUpdates queries winget again and rebuilds the list.
            // Programs now reported current drop off the list, and failed ones stay listed.
            await Task.Delay(6000);
            await CheckUpdates();

            // The dialog waits until the list has been refreshed, so its counts match what is on
            // screen.
            Dialog.Info(this, "Updates finished",
                $"{done} program(s) updated" + (failed > 0 ? $", {failed} could not be updated. The reason for each is in the Output box." : "."),
                null);
        }

        // ---------------------------------------------------------
        // Tick ids, restricted tools and repair steps.
        // ---------------------------------------------------------
        private static readonly string[] QuickIds = { "usertemp", "wintemp", "wer", "thumbs", "recycle" };
        /// <summary>
        /// Holds the five QuickIds entries plus three more.
        /// </summary>
        private static readonly string[] FullIds = { "usertemp", "wintemp", "wer", "thumbs", "recycle", "wudl", "delopt", "browser" };
        private static readonly string[] Restricted = { "clean", "startup", "repair", "updates", "privacy", "space", "uninstall", "toolbox" };

        /// <summary>
        /// Each repair step runs through cmd.exe with /c so that 2&gt;&amp;1 can merge error output
        /// into normal output. The fourth argument is true only for the system file check.
        /// </summary>
        private static readonly ToolStep SfcStep = new ToolStep("System file check", "cmd.exe", "/c sfc /scannow 2>&1", true);
        private static readonly ToolStep DismStep = new ToolStep("Windows image repair", "cmd.exe", "/c dism /Online /Cleanup-Image /RestoreHealth /NoRestart 2>&1", false);
        private static readonly ToolStep ComponentStep = new ToolStep("Windows component clean-up", "cmd.exe", "/c dism /Online /Cleanup-Image /StartComponentCleanup /NoRestart 2>&1", false);

        /// <summary>
        /// UseShellExecute lets the file be anything Windows can open by association, not only an
        /// executable. A failure shows the exception message in a dialog, and only successful opens
        /// are logged.
        /// </summary>
        private void OpenFromFinding(string file, string args = "")
        {
            try
            {
                Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
                Log.Write("Opened from a health finding: " + file + " " + args);
            }
            catch (Exception ex)
            {
                Dialog.Info(this, "Could not open it", ex.Message, null);
            }
        }

        /// <summary>
        /// Radio buttons that share a group name act as one choice, even when they sit in different
        /// panels.
        /// </summary>
        internal static RadioButton Radio(string group, string label, bool on)
        {
            return new RadioButton
            {
                Content = new TextBlock { Text = label, FontSize = 14, Foreground = Ui.R("Text") },
                GroupName = group,
                IsChecked = on,
                Margin = new Thickness(0, 0, 26, 0),
                Foreground = Ui.R("Text"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Wasted counts every copy except one that is kept. Three files of 10 MB waste 20 MB. An
        /// empty Files list gives minus Size.
        /// </summary>
        private class DupeGroup
        {
            public long Size;
            public long Wasted => Size * (Files.Count - 1);
            public List<string> Files = new List<string>();
        }

        // One line of a running tool: icon, what it does, and how it went.
        private class StepRow
        {
            private readonly TextBlock label;
            private readonly TextBlock result;
            public readonly Grid Root = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            /// <summary>
            /// The slot has a fixed size, so the icon, spinner and result icon can replace each
            /// other without moving the label.
            /// </summary>
            private readonly Border slot = new Border { Width = 26, Height = 26 };

            /// <summary>
            /// Three columns: a 40-pixel icon column, a label that stretches, and a result that
            /// sizes to fit. The row starts muted, showing "Waiting".
            /// </summary>
            public StepRow(string text)
            {
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                Root.ColumnDefinitions.Add(new ColumnDefinition());
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                slot.HorizontalAlignment = HorizontalAlignment.Left;
                slot.Child = Ui.Icon("\uEA3A", 16, "Muted");
                Root.Children.Add(slot);

                label = Ui.T(text, 14, "Muted", false);
                label.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(label, 1);
                Root.Children.Add(label);

                result = Ui.T("Waiting", 13, "Muted", false);
                result.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(result, 2);
                Root.Children.Add(result);
            }

            /// <summary>
            /// Calls are expected in the order Start, then any number of Busy calls, then Done.
            /// Start swaps the idle icon for a spinner and highlights the label.
            /// </summary>
            public void Start()
            {
                slot.Child = new Spinner(20, "Amber", 2.5);
                label.Foreground = Ui.R("Text");
                label.FontWeight = FontWeights.SemiBold;
                result.Text = "Working...";
                result.Foreground = Ui.R("Amber");
            }

            // Shows how far the running step has got, for example "Working... 45%".
            public void Busy(string text) => result.Text = text;

            /// <summary>
            /// A failed step is shown in amber, the same colour as the working state, not in a
            /// separate error colour. The bold label from Start is set back to normal.
            /// </summary>
            public void Done(bool ok, string text)
            {
                slot.Child = Ui.Icon(ok ? "\uE73E" : "\uE7BA", 17, ok ? "Green" : "Amber");
                label.FontWeight = FontWeights.Normal;
                result.Text = text;
                result.Foreground = Ui.R(ok ? "Green" : "Amber");
            }
        }

    }
}
