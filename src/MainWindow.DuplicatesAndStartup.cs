/*
 * Two tools share this part of the main window: a duplicate-file finder and a start-up page.
 * FindDuplicates scans user folders on a background task, groups files by size, then compares
 * SHA-256 hashes, and builds cards with per-copy Recycle Bin buttons. A timer on the UI thread
 * shows progress from counters the scan updates. BuildStartup creates the page and stores the
 * status text, start-up list and process host fields. LoadStartup and LoadProcesses fill those
 * fields, so BuildStartup must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CareDesk
{
    public partial class MainWindow : Window
    {
        private async Task FindDuplicates(IEnumerable<string>? roots)
        {
            // Cancelling the previous token and replacing it means a new call supersedes any
            // search still running. Later checks compare tokens to tell the two runs apart.
            dupeCts?.Cancel();
            dupeCts = new CancellationTokenSource();
            CancellationToken ct = dupeCts.Token;
            // With no roots given, it searches the known Documents, Pictures, Videos, Music and
            // Desktop folders plus Downloads under the user profile. Paths that are empty, missing
            // or repeated are dropped.
            roots ??= new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
                              Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyMusic,
                              Environment.SpecialFolder.DesktopDirectory }
                .Select(Environment.GetFolderPath).Append(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
                .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p)).Distinct().ToArray();

            dupeHost.Children.Clear();
            // The cancel callback reads the dupeCts field when clicked, not when created, so it
            // always cancels the newest search.
            dupeHost.Children.Add(Ui.Loading("Looking for identical files...", () => dupeCts.Cancel()));
            // These counters are written by the background scan and read by the timer. Because
            // toHash stays 0 until pass 1 ends, it also marks which phase the timer should
            // describe.
            int listed = 0, hashed = 0, toHash = 0;

            // Progress runs on the UI queue, so a fast scan does not drown it in redraws.
            var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Each tick reports the listing phase while toHash is still 0, then switches to
            // hashed-of-toHash once the candidate count is known.
            tick.Tick += (_, _) => {
                string line = toHash == 0 ? $"Listing files: {listed:n0} found so far..."
                                          : $"Comparing contents: {hashed:n0} of {toHash:n0} files...";
                dupeStatus.Text = line;
                statusText.Text = line;
            };
            tick.Start();

            List<DupeGroup> found;
            try
            {
                found = await Task.Run(() =>
                {
                    // Pass 1: group by size alone. Most files come out unique here,
                    // so far fewer than all of them ever get read.
                    var skip = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
                    // Offline files and files kept only in the cloud (recall on open, recall on data access)
                    // would have to be fetched just to be read.
                    const FileAttributes notLocal = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;
                    var bySize = new Dictionary<long, List<string>>();
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string root in roots)
                    {
                        try
                        {
                            foreach (FileInfo f in new DirectoryInfo(root).EnumerateFiles("*", skip))
                            {
                                if (ct.IsCancellationRequested) return new List<DupeGroup>();
                                // 1_048_576 bytes is 1 MB, the limit the final status text
                                // reports. Smaller files and files that are not stored locally are
                                // never counted.
                                if (f.Length < 1_048_576 || (f.Attributes & notLocal) != 0) continue;
                                // The set compares full paths ignoring case, so the same file
                                // reached through two roots in different letter case is still
                                // caught.
                                if (!seen.Add(f.FullName)) continue;   // a folder reachable twice must not count twice
                                // Files are bucketed by exact byte length. Only files that share a
                                // length can be identical.
                                if (!bySize.TryGetValue(f.Length, out var list)) bySize[f.Length] = list = new();
                                list.Add(f.FullName);
                                Interlocked.Increment(ref listed);
                            }
                        }
                        catch { }
                    }

                    // Only sizes with two or more files are kept. Ordering by size, largest first,
                    // means the biggest candidates are hashed first.
                    var candidates = bySize.Where(kv => kv.Value.Count > 1).OrderByDescending(kv => kv.Key).ToList();
                    // The sum of all candidate list lengths is the denominator the timer shows.
                    // For example, buckets of 3 and 2 files give toHash = 5.
                    toHash = candidates.Sum(c => c.Value.Count);

                    // Pass 2: hash only that small group. Byte-for-byte is the only
                    // test that counts; a matching name or date proves nothing.
                    var found = new List<DupeGroup>();
                    // One hasher is reused for every file. This works because the loop runs on a
                    // single thread and ComputeHash hashes each stream from the start.
                    using var sha = System.Security.Cryptography.SHA256.Create();
                    foreach (var c in candidates)
                    {
                        // Hash groups are kept per size bucket, since files of different lengths
                        // can never share contents.
                        var byHash = new Dictionary<string, DupeGroup>();
                        foreach (string path in c.Value)
                        {
                            if (ct.IsCancellationRequested) return found;
                            try
                            {
                                // FileShare.ReadWrite lets files that other programs hold open
                                // still be read. The 1 MB buffer and sequential-scan hint suit
                                // reading whole large files once.
                                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan);
                                string hash = Convert.ToHexString(sha.ComputeHash(fs));
                                if (!byHash.TryGetValue(hash, out var g)) byHash[hash] = g = new DupeGroup { Size = c.Key };
                                g.Files.Add(path);
                            }
                            catch { }
                            Interlocked.Increment(ref hashed);
                        }
                        // A hash seen only once within a size bucket is not a duplicate and is
                        // dropped.
                        found.AddRange(byHash.Values.Where(g => g.Files.Count > 1));
                    }
                    return found.OrderByDescending(g => g.Wasted).ToList();
                }, ct);
            }
            finally
            {
                // Stopping the timer in finally keeps it from ticking after the scan ends, even if
                // the task throws.
                tick.Stop();
            }

            if (ct.IsCancellationRequested)
            {
                // The UI is reset only if no newer search has replaced dupeCts. A superseded run
                // returns quietly and leaves the newer run's loading view in place.
                if (dupeCts.Token == ct) { dupeHost.Children.Clear(); dupeStatus.Text = "The search was cancelled."; }
                return;
            }
            dupeHost.Children.Clear();
            if (found.Count == 0)
            {
                dupeStatus.Text = $"Checked {listed:n0} files of 1 MB or more: no duplicates found.";
                dupeHost.Children.Add(Empty("No identical files were found."));
                return;
            }
            // The note about showing the 60 largest appears exactly when more than 60 sets exist.
            // This matches the Take(60) below.
            dupeStatus.Text = $"Checked {listed:n0} files. Found {found.Count:n0} set(s) of identical files; removing the spare copies would free {Engine.SizeText(found.Sum(g => g.Wasted))}.{(found.Count > 60 ? " Showing the 60 largest." : "")}";
            Log.Write($"Duplicate search: {found.Count} set(s), {Engine.SizeText(found.Sum(g => g.Wasted))} could be freed");

            foreach (var g in found.Take(60))
            {
                var stack = new StackPanel();
                var head = new DockPanel();
                var savedText = new TextBlock { Text = Engine.SizeText(g.Wasted) + " spare", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Ui.R("Green"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(savedText, Dock.Right);
                head.Children.Add(savedText);
                // The heading uses the first file's name, although identical copies may have
                // different names.
                head.Children.Add(Ui.T($"{g.Files.Count} identical copies of {Path.GetFileName(g.Files[0])}  -  {Engine.SizeText(g.Size)} each", 14, "Text", true));
                stack.Children.Add(head);

                foreach (string f in g.Files)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                    var show = new Button { Content = "Show in folder", Style = Ui.St("LinkBtn"), Margin = new Thickness(14, 0, 0, 0) };
                    // Each handler captures its own f, because a foreach variable is fresh per
                    // iteration.
                    show.Click += (_, _) => ShowInFolder(f);
                    DockPanel.SetDock(show, Dock.Right); row.Children.Add(show);
                    var del = new Button { Content = "Move to Recycle Bin", Style = Ui.St("LinkBtn"), Margin = new Thickness(14, 0, 0, 0) };
                    del.Click += (_, _) => {
                        // Existence is rechecked at click time across the whole group. For
                        // example, with three copies and two already recycled, only one exists, so
                        // the last copy is refused.
                        if (g.Files.Count(File.Exists) <= 1)
                        {
                            Dialog.Info(this, "Last copy", "This is the only copy left, so CareDesk will not remove it.");
                            return;
                        }
                        if (!Dialog.Confirm(this, "Move this copy to the Recycle Bin?",
                                "The other identical copies are kept. You can restore this one from the Recycle Bin.",
                                new[] { f }, "Move to Recycle Bin", true))
                            return;
                        // After a successful move the row is dimmed and disabled so the same copy
                        // cannot be recycled twice.
                        if (Recycle(f)) { row.Opacity = 0.4; row.IsEnabled = false; }
                        else Dialog.Info(this, "Could not move it", "The file is in use or protected, so it was left where it is.");
                    };
                    DockPanel.SetDock(del, Dock.Right); row.Children.Add(del);
                    row.Children.Add(new TextBlock { Text = f, FontSize = 13, Foreground = Ui.R("Muted"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, ToolTip = f });
                    stack.Children.Add(row);
                }
                dupeHost.Children.Add(Ui.Card(stack, 16));
            }
        }

        /// <summary>
        /// The Refresh button reloads start-up entries and then the process table. The fields
        /// assigned here are the targets both loaders write into.
        /// </summary>
        private FrameworkElement BuildStartup()
        {
            var s = Page("Start-up and apps", "Everything that launches by itself when you sign in. Turning one off does not uninstall it: the program still works when you open it yourself, and you can turn it back on here.", out var stack, ABtn("Refresh", "Ghost", "Refreshing...", async () => { await LoadStartup(); LoadProcesses(); }));
            startupStatus = Ui.T("", 13, "Muted"); startupStatus.Margin = new Thickness(2, 0, 0, 10); stack.Children.Add(startupStatus);
            startupList = new StackPanel(); stack.Children.Add(startupList);
            stack.Children.Add(Section("Running now"));
            procHost = new StackPanel(); stack.Children.Add(procHost);
            return s;
        }

        private async Task LoadStartup()
        {
            startupStatus.Text = "Loading...";
            startupList.Children.Clear();
            startupList.Children.Add(Ui.Loading("Reading what starts with Windows...", null));
            // Each array element must carry every property read below; GetProperty throws if one
            // is missing.
            var data = await eng.Run("startup-list");
            startupList.Children.Clear();
            int on = 0, total = 0;
            foreach (JsonElement e in data.EnumerateArray())
            {
                string name = e.GetProperty("name").ToString(), entry = e.GetProperty("entry").ToString(), pub = e.GetProperty("publisher").ToString();
                string cmd = e.GetProperty("command").ToString(), scope = e.GetProperty("scope").ToString(), appr = e.GetProperty("appr").ToString();
                bool enabled = e.GetProperty("enabled").GetBoolean(), needsAdmin = e.GetProperty("admin").GetBoolean();
                total++; if (enabled) on++;

                var row = new Grid();
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

                var toggle = new CheckBox { Style = Ui.St("Switch"), IsChecked = enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
                // The accessible name gives screen readers the entry's name, since the switch
                // itself has no visible label.
                AutomationProperties.SetName(toggle, name + " starts with Windows");
                row.Children.Add(toggle);

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(info, 1);
                info.Children.Add(Ui.T(name + (string.IsNullOrEmpty(pub) ? "" : "   -   " + pub), 14, "Text", true));
                info.Children.Add(new TextBlock { Text = cmd, FontSize = 12, Foreground = Ui.R("Muted"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 20, 0), ToolTip = cmd });
                row.Children.Add(info);

                var tag = Ui.Pill(scope, "Blue");
                tag.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(tag, 2);
                row.Children.Add(tag);

                // By the time Click fires the CheckBox has already flipped, so IsChecked is the
                // requested state. Every refusal path sets it back to !want.
                toggle.Click += (_, _) => Safe(async () => {
                    bool want = toggle.IsChecked == true;
                    // The admin check comes before the confirmation, so the user is not asked to
                    // confirm a change that cannot be made.
                    if (needsAdmin && !Engine.IsAdmin)
                    {
                        toggle.IsChecked = !want;
                        Dialog.Info(this, "Needs full access", "This entry applies to every account on the PC, so changing it needs administrator rights. Use Restart with full access at the top of the window.");
                        return;
                    }
                    if (!Dialog.Confirm(this, (want ? "Start " : "Stop ") + name + (want ? " with Windows?" : " starting with Windows?"),
                            want ? "It will launch by itself each time you sign in." : "It stays installed and still works when you open it yourself. You can turn it back on here at any time.",
                            new[] { cmd }, want ? "Turn on" : "Turn off", false))
                    { toggle.IsChecked = !want; return; }
                    await Work("Saving the change...", async () => {
                        // The argument is appr, entry and 1 or 0 joined by bars. For example,
                        // turning an entry off sends "appr|entry|0".
                        var r = await eng.Run("startup-set", $"{appr}|{entry}|{(want ? 1 : 0)}");
                        if (!r.GetProperty("ok").GetBoolean())
                        {
                            toggle.IsChecked = !want;
                            // The engine's error text is shown when present; otherwise a generic
                            // refusal message is used.
                            Dialog.Info(this, "Could not change it", r.TryGetProperty("error", out var m) ? m.ToString() : "Windows refused the change.");
                        }
                        else Log.Write("Start-up: " + name + " turned " + (want ? "on" : "off"));
                    });
                });
                startupList.Children.Add(Ui.Card(row, 14));
            }
            // The counts cover every entry returned, so they reflect the state as loaded, not
            // toggles made afterwards.
            startupStatus.Text = $"{on} of {total} start-up items are switched on. Fewer means a quicker start and more free memory.";
        }

        private void LoadProcesses()
        {
            var t = new TableData { Title = "What is using memory right now", Columns = new[] { "Program", "Copies running", "Memory" },
                Note = "The 15 heaviest programs, grouped by name. A browser or chat app with many copies is normal: each tab or window is its own process." };
            // Processes are grouped by name and their working sets summed. Reading a process that
            // has exited or is denied counts as 0 instead of failing the whole table. The 15
            // largest totals are kept.
            foreach (var (name, count, bytes) in System.Diagnostics.Process.GetProcesses()
                .GroupBy(p => p.ProcessName).Select(g => (g.Key, g.Count(), g.Sum(p => { try { return p.WorkingSet64; } catch { return 0L; } })))
                .OrderByDescending(x => x.Item3).Take(15))
                t.Rows.Add(new[] { name, count.ToString(), Engine.SizeText(bytes) });
            // The previous table is replaced, so repeated refreshes never stack tables.
            procHost.Children.Clear();
            procHost.Children.Add(TableView(t, null));
        }
    }
}
