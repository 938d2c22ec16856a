/*
 * Builds the Clean-up page and the shared table view used to show engine results. ScanClean asks
 * the engine for removable file groups and draws one card per group. It fills cleanRows, which the
 * quick-pick buttons, UpdateCleanTotal and CleanNow all read. CleanNow confirms the choice, can
 * create a restore point first, and hands the ticked ids to CleanIds; it then rescans so the rows
 * show what is left. TableView turns a TableData into a DataGrid of string arrays, and
 * ShowLargeFiles adds a move-to-Recycle-Bin action that redraws the table after each successful
 * move. Fields for the other pages are declared here and used across the partial class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CareDesk;

public partial class MainWindow : Window
{
    // Clean-up page
    StackPanel cleanList, cleanTables, dupeHost;
    TextBlock cleanTotal, cleanStatus, dupeStatus;
    Button cleanBtn;
    CancellationTokenSource dupeCts;

    // Start-up page
    StackPanel startupList;
    StackPanel procHost;
    TextBlock startupStatus;

    // Home page
    ArcGauge gScore, gCpu, gMem, gDisk;
    TextBlock scoreTitle, scoreText, cpuSub, memSub, diskSub, upText;
    StackPanel runHost, activityList;
    DispatcherTimer vitalsTimer;
    double? cpuTemp;
    DateTime tempAt = DateTime.MinValue;
    bool tempBusy;

    // Disk space page
    StackPanel spaceList;
    TextBlock spacePath, spaceStatus;
    Button spaceUp;
    string spaceCur;
    CancellationTokenSource spaceCts;
    bool forceGate;

    // Apps page
    StackPanel historyHost, progList, leftoverHost;
    TextBlock progStatus;
    TextBox progSearch;
    TextBlock licenceText;
    Border trialBanner;

    // Privacy
    Button privRemove;
    StackPanel privHost;

    /// <summary>
    /// When this is null, TableView plays the reveal animation on each new table card; when it is
    /// set, the animation is skipped.
    /// </summary>
    readonly string shotDir;
    readonly string liveSpec;

    List<HealthItem> lastHealth;
    DateTime lastHealthAt;
    bool healthBusy;

    int busy;
    Spinner statusSpin;
    Ellipse readyDot;
    TextBlock statusText;

    Button healthBtn;
    TextBlock healthStatus;
    WrapPanel healthSummary;
    StackPanel healthBody;
    ScrollViewer healthScroll;
    TextBlock modeStatus;

    // ---------------- Clean-up ----------------

    internal const string RestoreArgs =
        "-NoProfile -Command \"try { Checkpoint-Computer -Description 'CareDesk restore point' " +
        "-RestorePointType MODIFY_SETTINGS -ErrorAction Stop -WarningVariable w -WarningAction SilentlyContinue; " +
        "if ($w) { $w | ForEach-Object { $_.Message }; exit 2 } else { 'Restore point created.' } } " +
        "catch { 'Could not create a restore point: ' + $_.Exception.Message; exit 1 }\"";

    // ---------------- Toolbox ----------------

    StackPanel toolboxHost;
    TextBlock toolboxStatus;

    // ---------------- Updates ----------------

    StackPanel updateList;
    TextBlock updateStatus;
    Button updateBtn;

    // ---------------- Clean-up page ----------------

    FrameworkElement BuildClean()
    {
        var scanBtn = ABtn("Scan again", "Ghost", "Scanning...", ScanClean);
        cleanBtn = ABtn("Clean selected...", "Primary", "Cleaning...", CleanNow);
        // Stays disabled until a scan leaves at least one row ticked; UpdateCleanTotal is what
        // turns it back on.
        cleanBtn.IsEnabled = false;
        // The page's content goes into the out stack, and the scan and clean buttons sit in the
        // page header.
        var page = Page("Clean-up", "Finds files that are safe to remove and shows how much space each group would free. Nothing is deleted until you tick it and confirm.", out var stack, scanBtn, cleanBtn);

        var picks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var pickLabel = Ui.T("Quick picks:", 13, "Muted");
        pickLabel.VerticalAlignment = VerticalAlignment.Center;
        pickLabel.Margin = new Thickness(2, 0, 12, 0);
        picks.Children.Add(pickLabel);
        // Each preset makes the ticks match its id list exactly, so choosing one replaces the
        // current selection rather than adding to it; the empty array of "Untick all" unticks
        // every row.
        var presets = new (string label, string[] ids, string tip)[]
        {
            ("Quick clean", QuickIds, "Temporary files, error reports, thumbnail cache and the Recycle Bin"),
            ("Full clean", FullIds, "Quick clean plus browser caches and Windows Update leftovers"),
            ("Untick all", Array.Empty<string>(), "Clear every tick"),
        };
        foreach (var (label, ids, tip) in presets)
        {
            var b = Ui.Btn(label, "Ghost", () =>
            {
                // The IsEnabled check keeps presets off locked or empty rows: if "recycle" is in
                // QuickIds but its row is locked, Quick clean still leaves it unticked. Each
                // change fires the row's Checked or Unchecked handler, so the total updates.
                foreach (var r in cleanRows) r.CheckBox.IsChecked = r.CheckBox.IsEnabled && ids.Contains(r.Id);
            });
            b.Margin = new Thickness(0, 0, 8, 0);
            b.MinHeight = 34;
            b.Padding = new Thickness(14, 5, 14, 5);
            b.ToolTip = tip;
            picks.Children.Add(b);
        }
        stack.Children.Add(picks);

        cleanStatus = Ui.T("", 13, "Muted");
        cleanStatus.Margin = new Thickness(2, 0, 0, 10);
        stack.Children.Add(cleanStatus);

        cleanList = new StackPanel();
        stack.Children.Add(cleanList);
        cleanTotal = Ui.T("", 15, "Text", true);
        cleanTotal.Margin = new Thickness(2, 6, 0, 0);
        stack.Children.Add(cleanTotal);

        stack.Children.Add(Section("Large files"));
        stack.Children.Add(FinderCard(
            "List the biggest files in your user folder (videos, downloads, old installers). CareDesk never deletes these for you: it shows where they are so you can decide.",
            ABtn("Find large files", "Ghost", "Searching...", async () =>
            {
                // The lambda only reads cleanTables when it is clicked, and by then the field has
                // been assigned a few lines below.
                cleanTables.Children.Clear();
                cleanTables.Children.Add(Ui.Loading("Searching your user folder for large files..."));
                // ShowLargeFiles clears the panel again, so the loading placeholder is replaced by
                // the table.
                ShowLargeFiles(await eng.Table("large-files", "Largest files"));
            })));
        // This panel holds the large-files table, which sits just below its finder card.
        cleanTables = new StackPanel();
        stack.Children.Add(cleanTables);

        stack.Children.Add(Section("Duplicate files"));
        stack.Children.Add(FinderCard(
            "Find identical copies of files in your Documents, Downloads, Pictures, Videos, Music and Desktop. Files that are only in the cloud (OneDrive, not downloaded) are skipped. Nothing is deleted: you choose what to remove.",
            ABtn("Find duplicates", "Ghost", "Searching...", () => FindDuplicates(null))));
        dupeStatus = Ui.T("", 13, "Muted");
        dupeStatus.Margin = new Thickness(2, 0, 0, 8);
        stack.Children.Add(dupeStatus);
        dupeHost = new StackPanel();
        stack.Children.Add(dupeHost);

        return page;
    }

    // A text block with a button beside it for the "Find large files" / "Find duplicates" cards.
    static Border FinderCard(string text, Button b)
    {
        // The first column takes the remaining width for the text, and the second is sized to fit
        // the button.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var t = Ui.T(text, 14, "Muted");
        t.VerticalAlignment = VerticalAlignment.Center;
        t.Margin = new Thickness(0, 0, 20, 0);
        g.Children.Add(t);
        b.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(b, 1);
        g.Children.Add(b);
        return Ui.Card(g, 20);
    }

    async Task ScanClean()
    {
        // Disabled first so a stale selection cannot be cleaned while the list is being rebuilt;
        // UpdateCleanTotal at the end re-enables it.
        cleanBtn.IsEnabled = false;
        cleanStatus.Text = "Scanning...";
        cleanList.Children.Clear();
        cleanList.Children.Add(Ui.Loading("Measuring what can be cleaned..."));
        var data = await eng.Run("clean-scan");
        cleanList.Children.Clear();
        // Cleared only after the await, together with the cards, so the rows never refer to
        // checkboxes that are no longer shown.
        cleanRows.Clear();
        var privacyDone = false;
        // Ordering by a bool puts false before true, and OrderBy is stable. Privacy rows therefore
        // move to the end in their engine order, which lets one heading be placed before the first
        // of them.
        foreach (var x in data.EnumerateArray().OrderBy(x => x.GetProperty("group").ToString() == "privacy"))
        {
            string id = x.GetProperty("id").ToString(), title = x.GetProperty("title").ToString(), desc = x.GetProperty("desc").ToString();
            double b = x.GetProperty("bytes").GetDouble();
            int files = x.GetProperty("files").GetInt32();
            bool def = x.GetProperty("def").GetBoolean(), locked = x.GetProperty("locked").GetBoolean();

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A row is ticked only if the engine marks it default, it is not locked and it has
            // bytes. It is enabled only if it is unlocked and non-empty. For example, def true
            // with 0 bytes gives an unticked, disabled box.
            var cb = new CheckBox
            {
                IsChecked = def && !locked && b > 0,
                IsEnabled = !locked && b > 0,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 16, 0)
            };
            // Gives screen readers the group title, since the checkbox itself has no content.
            System.Windows.Automation.AutomationProperties.SetName(cb, title);
            // The handlers are attached after IsChecked is set in the initializer, so building a
            // row does not recompute the total; the single call at the end of the scan does.
            cb.Checked += (_, _) => UpdateCleanTotal();
            cb.Unchecked += (_, _) => UpdateCleanTotal();
            g.Children.Add(cb);

            var mid = new StackPanel();
            Grid.SetColumn(mid, 1);
            mid.Children.Add(Ui.T(title, 15, "Text", true));
            var d = Ui.T(desc, 13, "Muted");
            d.Margin = new Thickness(0, 3, 24, 0);
            mid.Children.Add(d);
            if (locked)
            {
                var n = Ui.T("Needs full access: restart CareDesk with administrator rights to include this.", 13, "Amber");
                n.Margin = new Thickness(0, 4, 0, 0);
                mid.Children.Add(n);
            }
            g.Children.Add(mid);

            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 96 };
            Grid.SetColumn(right, 2);
            right.Children.Add(new TextBlock
            {
                Text = locked ? "-" : Engine.SizeText(b), FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = Ui.R(b > 0 ? "Green" : "Muted"), HorizontalAlignment = HorizontalAlignment.Right
            });
            right.Children.Add(new TextBlock
            {
                Text = locked ? "" : files.ToString("n0") + (files == 1 ? " file" : " files"),
                FontSize = 12, Foreground = Ui.R("Muted"), HorizontalAlignment = HorizontalAlignment.Right
            });
            g.Children.Add(right);

            // privacyDone makes sure the heading is added once, just before the first privacy
            // card.
            if (x.GetProperty("group").ToString() == "privacy" && !privacyDone)
            {
                cleanList.Children.Add(Section("Privacy (optional: never ticked for you, and not part of Quick or Full clean)"));
                privacyDone = true;
            }
            var rowCard = Ui.Card(g, 18);
            cleanList.Children.Add(rowCard);
            // Each tuple keeps the checkbox with its id, title, size and file count so later steps
            // can read the selection without touching the cards.
            cleanRows.Add((cb, id, title, b, files));
        }
        cleanStatus.Text = "Scanned at " + DateTime.Now.ToString("HH:mm") + ". Ticked items are the ones that are safe for almost everyone.";
        UpdateCleanTotal();
    }

    void UpdateCleanTotal()
    {
        // Sums the Bytes of the ticked rows. Ticking a 1,000-byte group and a 500-byte group shows
        // the size text for 1,500 bytes "in 2 group(s)".
        var sel = cleanRows.Where(r => r.CheckBox.IsChecked == true).ToList();
        cleanTotal.Text = sel.Count > 0
            ? $"Selected: {Engine.SizeText(sel.Sum(r => r.Bytes))} in {sel.Count} group(s)."
            : "Nothing selected.";
        cleanBtn.IsEnabled = sel.Count > 0;
    }

    async Task CleanNow()
    {
        // Reads the ticks fresh from cleanRows; returning on an empty selection means nothing is
        // run even if the button was left enabled.
        var sel = cleanRows.Where(r => r.CheckBox.IsChecked == true).ToList();
        if (sel.Count == 0) return;
        // If the Recycle Bin group is ticked, the warning adds that everything in the bin goes
        // too.
        bool empties = sel.Any(r => r.Id == "recycle");
        if (!Dialog.Confirm(this, "Delete these files?",
                "These files will be deleted for good" + (empties ? ", including everything in the Recycle Bin" : "") + ". Files that are in use or protected are left alone. This cannot be undone.",
                sel.Select(r => $"{r.Title}  -  {Engine.SizeText(r.Bytes)} ({r.Files:n0} files)"),
                "Delete " + Engine.SizeText(sel.Sum(r => r.Bytes)), true, "Create a restore point first (takes about a minute)", false, out bool restore))
            return;

        // Free space is read before the restore point and the deletion, so the report covers the
        // whole operation.
        double before = Vitals.Disk().Free;
        if (restore)
        {
            statusText.Text = "Creating a restore point...";
            // Awaited before deleting, so the restore point exists before any file is removed.
            await RestorePoint();
        }
        cleanStatus.Text = "Cleaning...";
        statusText.Text = "Deleting the selected files...";
        var (freed, lines) = await CleanIds(sel.Select(r => r.Id));
        // The rescan runs before the second free-space reading, so the "now" figure is taken after
        // the list has been refreshed.
        await ScanClean();
        double after = Vitals.Disk().Free;
        // A blank line separates the per-group results from the before and after totals in the
        // report.
        lines.Add("");
        lines.Add("Free space before: " + Engine.SizeText(before));
        lines.Add("Free space now: " + Engine.SizeText(after));
        Dialog.Info(this, "Clean-up finished", "Freed " + Engine.SizeText(freed) + " in total.", lines);
    }

    // Runs the removal for the given category ids and returns the freed bytes
    // and a one line result per group, for the report and the history.
    async Task<(double freed, List<string> lines)> CleanIds(IEnumerable<string> ids)
    {
        // All ids go to the engine as one comma-joined argument: ids "temp" and "recycle" become
        // "temp,recycle".
        var res = await eng.Run("clean-run", string.Join(",", ids));
        double freed = 0;
        var lines = new List<string>();
        foreach (var x in res.EnumerateArray())
        {
            // Each result element gives bytes freed and a count of skipped files for one group;
            // the freed values are summed for the total.
            double f = x.GetProperty("freed").GetDouble();
            int skipped = x.GetProperty("skipped").GetInt32();
            freed += f;
            // The "left alone" note is added only when some files in that group were skipped.
            lines.Add($"{x.GetProperty("title")}  -  freed {Engine.SizeText(f)}" + (skipped > 0 ? $", {skipped:n0} left alone (in use or protected)" : ""));
        }
        Log.Write("Clean-up freed " + Engine.SizeText(freed) + ": " + string.Join("; ", lines));
        // The round-trip "o" format stores the time so it can be parsed back exactly.
        Store.Set("lastClean", DateTime.Now.ToString("o"));
        Store.Set("lastCleanFreed", Engine.SizeText(freed));
        return (freed, lines);
    }

    // A table of rows with a header, optional button under it to act on the selected row.
    FrameworkElement TableView(TableData t, string actionLabel = null, Action<string[]> rowAction = null)
    {
        var stack = new StackPanel();
        // The row count is shown in the title only when there is at least one row.
        stack.Children.Add(Ui.T(t.Title + (t.Rows.Count > 0 ? $"  ({t.Rows.Count})" : ""), 16, "Text", true));
        if (!string.IsNullOrEmpty(t.Note))
        {
            var note = Ui.T(t.Note, 13, "Muted");
            note.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(note);
        }
        // With no rows the card has only the title, note and "Nothing to show.", so no grid,
        // double-click or action button is created.
        if (t.Rows.Count == 0)
        {
            var none = Ui.T("Nothing to show.", 14, "Muted");
            none.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(none);
            return Ui.Card(stack, 20);
        }

        // Rows are string arrays, so each column binds to an array index such as "[0]".
        var grid = new DataGrid
        {
            ItemsSource = t.Rows, MaxHeight = 470, Margin = new Thickness(0, 14, 0, 0)
        };
        for (int i = 0; i < t.Columns.Length; i++)
        {
            bool last = i == t.Columns.Length - 1; // the last column gets the remaining width
            var cell = new Style(typeof(TextBlock));
            cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // Because long cells are cut off with an ellipsis, the tooltip binds to the same index
            // to show the full text.
            cell.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding($"[{i}]")));
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = t.Columns[i],
                Binding = new System.Windows.Data.Binding($"[{i}]"),
                ElementStyle = cell,
                Width = last ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
                MaxWidth = last ? double.PositiveInfinity : 380,
                MinWidth = last ? 220 : 60
            });
        }
        // A negative PathColumn turns off double-click. Otherwise the folder in that column is
        // joined with the file name in column 0.
        if (t.PathColumn >= 0)
            grid.MouseDoubleClick += (_, _) =>
            {
                // The length check skips rows too short to hold the path column.
                if (grid.SelectedItem is string[] r && r.Length > t.PathColumn)
                    ShowInFolder(System.IO.Path.Combine(r[t.PathColumn], r[0]));
            };
        stack.Children.Add(grid);

        if (rowAction != null)
        {
            var b = Ui.Btn(actionLabel, "Ghost", () =>
            {
                // The action gets the selected row's array; with nothing selected the user is told
                // to pick a row instead.
                if (grid.SelectedItem is string[] r) { rowAction(r); return; }
                Dialog.Info(this, "Choose a row first", "Click a row in the list to select it, then press the button.");
            });
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(b);
        }
        var card = Ui.Card(stack, 20);
        if (shotDir == null) Ui.Reveal(card, 14, 260);
        return card;
    }

    void ShowLargeFiles(TableData t)
    {
        cleanTables.Children.Clear();
        cleanTables.Children.Add(TableView(t, "Move the selected file to the Recycle Bin...", r =>
        {
            // For the large-files table, column 3 is the folder, column 0 the file name and column
            // 1 the size shown in the dialog.
            string full = System.IO.Path.Combine(r[3], r[0]);
            if (!Dialog.Confirm(this, "Move this file to the Recycle Bin?",
                    "You can restore it from the Recycle Bin if you change your mind. Space is only freed when the Recycle Bin is emptied.",
                    new[] { full + "   (" + r[1] + ")" }, "Move to Recycle Bin", true))
                return;
            // Only after a successful move is the row removed and the whole view rebuilt, so the
            // grid and the count in the title both match; a failed move leaves the table as it
            // was.
            if (Recycle(full))
            {
                t.Rows.Remove(r);
                ShowLargeFiles(t);
            }
            else Dialog.Info(this, "Could not move it", "The file is in use or protected, so it was left where it is.");
        }));
    }

    static void ShowInFolder(string path)
    {
        // Explorer's "/select," switch opens the folder with the file highlighted. The path is
        // quoted for spaces, and any failure to start Explorer is ignored so it cannot throw into
        // the click handler.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { }
    }
}
