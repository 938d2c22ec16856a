using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CareDesk;

/// <summary>
/// Finds the folders and files using the disk, scores the health findings, links each problem to the
/// tool that deals with it, and reads temperatures and fans from the PC's own sensors.
/// </summary>
public partial class MainWindow
{
  async Task Measure(string path)
  {
    // Cancelling the previous token first stops an older measurement from filling the list after
    // the user has moved to another folder. Each call owns a fresh source, and later checks
    // compare tokens to tell whether this call is still the latest.
    spaceCts?.Cancel(); spaceCts = new(); var ct = spaceCts.Token;
    spaceCur = path; spacePath.Text = path; spaceUp.IsEnabled = false;
    spaceList.Children.Clear();
    // The cancel callback reads the field, so it cancels whatever measurement is current when
    // clicked, not necessarily this one.
    spaceList.Children.Add(Ui.Loading($"Measuring {path} ...", () => spaceCts.Cancel()));

    int done = 0, total = 0;
    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
    // Progress is polled every 300 ms rather than reported per folder, so the parallel workers
    // never touch the UI. Nothing shows until the subfolder count is known.
    timer.Tick += (_, _) =>
    {
      if (total > 0) { spaceStatus.Text = statusText.Text = $"Measured {done} of {total} folders in {path} ..."; }
    };
    timer.Start();

    var bag = new System.Collections.Concurrent.ConcurrentBag<(string name, string full, long bytes, bool isDir)>();
    try
    {
      await Task.Run(() =>
      {
        // An unreadable folder is treated as having no subfolders, so the result is only its loose
        // files, or the empty message.
        string[] subs; try { subs = Directory.GetDirectories(path); } catch { subs = Array.Empty<string>(); }
        total = subs.Length;
        try
        {
          // Four workers at most keeps disk contention down. Cancelling stops new folders from
          // starting, and the swallowed exception lets the loose-file count still run before the
          // cancelled check below.
          Parallel.ForEach(subs, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, d =>
          { bag.Add((Path.GetFileName(d), d, DirSize(d, ct), true)); Interlocked.Increment(ref done); });
        }
        catch (OperationCanceledException) { }

        // Files that sit directly in this folder (not in any subfolder) are counted too, so a folder
        // made up mostly of loose files is not shown as empty.
        long loose = 0; try { foreach (var f in new DirectoryInfo(path).EnumerateFiles()) loose += f.Length; } catch { }
        if (loose > 0) bag.Add(("(files directly in this folder)", path, loose, false));
      });
    }
    finally { timer.Stop(); }

    // A cancelled run shows nothing partial. The bag may hold only some folders, and bars scaled
    // from it would mislead.
    if (ct.IsCancellationRequested)
    {
      // A new folder may already have been asked for. Its own measurement owns the display now, so the
      // list is only cleared when this is still the latest measurement.
      if (spaceCts.Token == ct)
      {
        spaceList.Children.Clear(); spaceList.Children.Add(Empty("Measuring was cancelled.")); spaceStatus.Text = "";
        spaceUp.IsEnabled = !string.IsNullOrEmpty(Path.GetDirectoryName(path.TrimEnd('\\')));
      }
      return;
    }

    // Sorting largest first makes rows[0] the bar scale and lets Take(40) keep the biggest items.
    var rows = bag.OrderByDescending(r => r.bytes).ToList();
    long totalBytes = rows.Sum(r => r.bytes);
    // The largest item scales the bars.
    long scale = rows.Count > 0 ? Math.Max(1, rows[0].bytes) : 1;
    spaceList.Children.Clear();
    // The Up button is only enabled when the trimmed path has a parent, so a drive root such as
    // C:\ leaves it off.
    spaceUp.IsEnabled = !string.IsNullOrEmpty(Path.GetDirectoryName(path.TrimEnd('\\')));
    spaceStatus.Text = Engine.SizeText(totalBytes) + $" in {rows.Count(r => r.isDir)} folder(s). Files kept only in the cloud (OneDrive) are counted at their full size even though they are not on this drive. Folders Windows will not let CareDesk read show as smaller than they are.";

    // An empty result leaves the Up button set, so the user can still go back.
    if (rows.Count == 0) { spaceList.Children.Add(Empty("This folder is empty, or Windows would not let CareDesk read it.")); return; }

    foreach (var r in rows.Take(40))
    {
      // Bars are relative to the largest item, not to the total. With 40 GB and 10 GB, frac is 1.0
      // and 0.25.
      double frac = (double)r.bytes / scale;
      var grid = new Grid();
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
      grid.ColumnDefinitions.Add(new ColumnDefinition());
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

      var l = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      l.Children.Add(Ui.Icon(r.isDir ? "\uE8B7" : "\uE8A5", 15, r.isDir ? "Amber" : "Muted"));
      l.Children.Add(new TextBlock { Text = r.name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.R("Text"), Margin = new Thickness(10, 0, 10, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 250, ToolTip = r.full });
      grid.Children.Add(l);

      // Bar track with a fill by size.
      var track = new Grid { Height = 10, VerticalAlignment = VerticalAlignment.Center };
      // Both star widths have floors because a zero star column would collapse. A tiny item still
      // shows a sliver, and the largest item (frac 1) keeps a near-zero remainder.
      track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(frac, 0.004), GridUnitType.Star) });
      track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - frac, 0.0001), GridUnitType.Star) });
      var trackBg = new Border { Background = Ui.R("Track"), CornerRadius = new CornerRadius(5) };
      Grid.SetColumnSpan(trackBg, 2); track.Children.Add(trackBg);
      // The colour bands follow frac: above two thirds is warm, above one third is cool, otherwise
      // the brand colour.
      track.Children.Add(new Border { Background = frac > .66 ? Ui.Grad("#F59E0B", "#EF4444") : frac > .33 ? Ui.Grad("#38BDF8", "#6366F1") : Ui.R("Brand"), CornerRadius = new CornerRadius(5) });
      Grid.SetColumn(track, 1); grid.Children.Add(track);

      var size = new TextBlock { Text = Engine.SizeText(r.bytes), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ui.R("Text"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
      Grid.SetColumn(size, 2); grid.Children.Add(size);
      // The share is of the total measured here and can differ from frac. Two equal 5 GB folders
      // both have a full bar but show 50% each.
      var share = new TextBlock { Text = totalBytes > 0 ? (100.0 * r.bytes / totalBytes).ToString("0") + "%" : "", FontSize = 12, Foreground = Ui.R("Muted"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
      Grid.SetColumn(share, 3); grid.Children.Add(share);

      var card = Ui.Card(grid, 13); card.Margin = new Thickness(0, 0, 0, 6);
      if (r.isDir)
      {
        card.Cursor = Cursors.Hand; card.ToolTip = $"Click to look inside {r.name}";
        card.MouseLeftButtonUp += (_, _) => Safe(() => Work($"Measuring {r.full} ...", () => Measure(r.full)));
      }
      spaceList.Children.Add(card);
    }
    if (rows.Count > 40) spaceList.Children.Add(Ui.T($"Showing the 40 largest of {rows.Count} items.", 13, "Muted", false));
  }

  /// <summary>
  /// Acknowledging a problem must not outlive the problem being fixed. An acknowledgement holds while
  /// the latest reading that flagged the item is no newer than it; a newer reading means the problem
  /// came back. An item with no reading to compare with keeps it for a month rather than forever.
  /// </summary>
  static bool IsAcked(HealthItem it)
  {
    // Acks are stored as round-trip strings. An empty or missing value fails to parse and counts
    // as not acknowledged, which is how Undo clears one.
    var set = DateTime.TryParse(Store.Get("ack." + it.Id), null, DateTimeStyles.RoundtripKind, out var t);
    if (!set) return false;
    // Equality still counts as acknowledged, so a reading at the same instant as the ack does not
    // bring the problem back.
    if (DateTime.TryParse(it.Latest, null, DateTimeStyles.RoundtripKind, out var seen)) return seen <= t;
    return (DateTime.Now - t).TotalDays < 30;
  }

  /// <summary>
  /// Only bad and warn items can become "ack". Ok and info stay as they are even when an ack is
  /// stored for them.
  /// </summary>
  static string Effective(HealthItem it) => it.Status is "bad" or "warn" && IsAcked(it) ? "ack" : it.Status;

  /// <summary>Recomputes the score from whatever is currently on screen, leaving out problems the user has dealt with.</summary>
  void Rescore(bool record)
  {
    if (lastHealth is null) return;
    int bad = lastHealth.Count(i => Effective(i) == "bad");   // acknowledged ones are no longer a problem
    int warn = lastHealth.Count(i => Effective(i) == "warn");
    // Each problem costs 12 points and each warning 4, clamped to 5..100. For example, 2 bad and 3
    // warn gives 100 - 24 - 12 = 64, and 9 bad gives 5 rather than a negative score.
    int score = Math.Clamp(100 - 12 * bad - 4 * warn, 5, 100);
    Store.Set("score", score.ToString());
    // The time stored is that of the scan, not the rescore, so acknowledging an item does not make
    // the result look newer.
    Store.Set("scoreAt", lastHealthAt.ToString("o"));
    Store.Set("bad", bad.ToString());
    Store.Set("warn", warn.ToString());

    // Only a real health check adds a history point. Acking and undoing pass false so that they do
    // not add extra dots to the chart.
    if (record)
    {
      // Free bytes are divided by 2^30, so the value is in GiB.
      History.Add(score, bad, warn, Vitals.Disk().Free / Engine.Gb);
      Log.Write($"Health check: {bad} problem(s), {warn} to check, score {score}");
    }

    Summarise(lastHealth);
    RefreshHistory();
    RefreshHome();
  }

  /// <summary>Redraws the findings list without rescanning, for when a problem is dealt with or un-dealt with.</summary>
  void RenderHealth()
  {
    if (lastHealth is null) return;
    healthBody.Children.Clear();
    foreach (var g in Engine.Groups)
    {
      healthBody.Children.Add(Section(Engine.GroupTitles[g]));
      foreach (var it in lastHealth.Where(i => i.Group == g).OrderBy(i => Rank(Effective(i))))
        healthBody.Children.Add(HealthCard(it));
    }
  }

  /// <summary>
  /// The button for an item, or null when there is nothing sensible to do. The fix is a link, not an
  /// action: it opens the tool that manages the thing, which already has its own confirmations and its
  /// own record, rather than CareDesk guessing at a change and skipping all of that.
  /// </summary>
  (string label, Action act)? FixFor(HealthItem it)
  {
    switch (it.Id)
    {
      case "crashes" or "dump": return ("Open crash analysis", () => { Show("toolbox"); Safe(() => Work("Reading the blue screen records...", CrashAnalysis)); });
      case "appcrash": return ("Open reliability history", () => OpenFromFinding("perfmon.exe", "/rel"));
      case "whea" or "temps": return ("Show temperatures", () => { Show("toolbox"); Safe(() => Work("Reading the sensors...", ShowSensors)); });
      case "smart": return ("Open drive details", () => { Show("toolbox"); Safe(() => Work("Reading the drives...", () => ShowTable("smart", "Drive details"))); });
      case "memtest": return ("Open the memory test...", () =>
      {
        if (Dialog.Confirm(this, "Open the memory test?", "The Windows memory test restarts the PC and tests the memory for about 20 minutes. Save your work first. Windows will ask when to restart.", null, "Open", false))
          OpenFromFinding("mdsched.exe", "");
      });
      case "uac": return ("Open the UAC setting", () => OpenFromFinding("UserAccountControlSettings.exe", ""));
      case "accounts": return ("Open account settings", () => OpenFromFinding("ms-settings:otherusers", ""));
      case "av" or "fw": return ("Open Windows Security", () => OpenFromFinding("windowsdefender:", ""));
      case "tpm": return ("Open TPM management", () => OpenFromFinding("tpm.msc", ""));
      case "backup": return ("Open backup settings", () => OpenFromFinding("ms-settings:backup", ""));
      case "winver" or "updates" or "updfail" or "reboot": return ("Open Windows Update", () => OpenFromFinding("ms-settings:windowsupdate", ""));
      // This case is evaluated after the fixed cases above but must leave out "diskerr", which
      // goes to the disk check instead.
      case { } s when s.StartsWith("disk") && s != "diskerr":
        return ("Open drive details", () => { Show("toolbox"); Safe(() => Work("Reading the drives...", () => ShowTable("smart", "Drive details"))); });
      case "diskerr": return ("Go to the disk check", () => Show("repair"));
      case { } s when s.StartsWith("vol"): return ("Go to Clean-up", () => Show("clean"));
      case "ram": return ("See what is using memory", () => Show("startup"));
      case { } s when s.StartsWith("gpu") || s == "devices": return ("Open Device Manager", () => OpenFromFinding("devmgmt.msc", ""));
      case "syslog": return ("Open Event Viewer", () => OpenFromFinding("eventvwr.msc", ""));
      case "bios":
        // The text before ", BIOS version" is taken as the PC model. If the marker is missing, the
        // whole summary is searched.
        string model = it.Summary.Split(", BIOS version")[0];
        // The query is escaped because the model text can contain spaces and symbols.
        return ("Search for BIOS updates", () => OpenFromFinding("https://www.bing.com/search?q=" + Uri.EscapeDataString(model + " BIOS download support"), ""));
      default: return null;
    }
  }

  /// <summary>Button plus the dismiss/undo control under a finding.</summary>
  FrameworkElement HealthActions(HealthItem it)
  {
    var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
    string ef = Effective(it);
    // An acknowledged problem only gets the undo control. Show the fix while the problem is still live,
    // and for the memory test and BIOS notes.
    bool needsAttention = ef is "bad" or "warn" || ef == "info" && it.Id is "memtest" or "bios";
    // Memtest and BIOS items keep their button at info level because their advice is the action
    // itself.
    if (needsAttention && FixFor(it) is var fix && fix != null)
    {
      var go = Ui.Btn(fix.Value.label, "Ghost", fix.Value.act);
      go.MinHeight = 34; go.Padding = new Thickness(14, 5, 14, 5); go.Margin = new Thickness(0, 0, 10, 0);
      row.Children.Add(go);
    }
    if (ef is "bad" or "warn")
    {
      // A deliberate choice, recorded for the item. The health check will not undo it, and if the thing
      // goes wrong again the problem comes back on its own.
      var ack = Ui.Btn("Mark as dealt with", "Ghost", () =>
      {
        // The local time is stored with its offset so that IsAcked can compare it with the item's
        // round-trip timestamp.
        Store.Set("ack." + it.Id, DateTime.Now.ToString("o"));
        Log.Write("Marked as dealt with: " + it.Title);
        // Both calls are made so that the list and the score change together. The rescore is not
        // recorded.
        RenderHealth(); Rescore(record: false);
      });
      ack.MinHeight = 34; ack.Padding = new Thickness(14, 5, 14, 5);
      ack.ToolTip = "Stops this counting against the health score. It comes back by itself if the problem happens again.";
      row.Children.Add(ack);
    }
    else if (ef is "ack")
    {
      var undo = Ui.Btn("Undo: show as a problem again", "Ghost", () =>
      {
        Store.Set("ack." + it.Id, "");
        RenderHealth(); Rescore(record: false);
      });
      undo.MinHeight = 34; undo.Padding = new Thickness(14, 5, 14, 5);
      row.Children.Add(undo);
    }
    return row;
  }

  /// <summary>Keeps the history card up to date, and says why there is no chart yet on a fresh machine.</summary>
  void RefreshHistory()
  {
    if (historyHost is null) return;
    historyHost.Children.Clear();
    var pts = History.Load();

    var card = new StackPanel();
    card.Children.Add(Ui.T("Health score over time", 16, "Text"));
    // A single point cannot show a trend, so the chart waits for two.
    if (pts.Count < 2)
    {
      var note = Ui.T("A chart appears here after the second health check, so you can see whether the PC is getting better or worse.", 13, "Muted", false);
      note.Margin = new Thickness(0, 6, 0, 0);
      card.Children.Add(note);
    }
    else
    {
      var first = pts[0]; var last = pts[^1];
      var caption = Ui.T($"{pts.Count} checks since {first.When:d MMM yyyy}. Latest score {last.Score} (was {first.Score}). Free space then {first.FreeGb:n0} GB, now {last.FreeGb:n0} GB. Dot colours: red had problems, amber had things to check, green was clear.",
                         13, "Muted", false);
      caption.Margin = new Thickness(0, 6, 0, 10);
      card.Children.Add(caption);
      card.Children.Add(new LineChart { Points = pts });
    }
    historyHost.Children.Add(Ui.Card(card, 20));
  }

  async Task<List<HealthItem>> SensorItems()
  {
    var list = new List<HealthItem>();
    // Without admin rights no item is returned at all, rather than an empty reading.
    if (!Engine.IsAdmin) return list;

    var readings = await Task.Run(Sensors.Read);      // keep the sensor read off the UI thread
    var sens = new HealthItem { Id = "temps", Title = "Temperatures and fans", Group = "System", Latest = "" };
    // When no sensor can be read, the item is info with the reason, so it never counts against the
    // score.
    if (readings.Count == 0) { sens.Status = "info"; sens.Summary = Sensors.Error; sens.Advice = ""; sens.Detail = ""; list.Add(sens); return list; }

    var cpu = Sensors.CpuTemp(readings); var gpu = Sensors.GpuTemp(readings);
    // DefaultIfEmpty(0) avoids Max throwing when there are no drive sensors. A zero result is then
    // left out of the summary text.
    double hottestDrive = readings.Where(x => x.Kind == "Drive").Select(x => x.Value).DefaultIfEmpty(0).Max();
    // The limits match the toolbox verdicts. The processor warns at 85 and the GPU at 88; either
    // at 95 or above is bad; drives only ever warn, at 65.
    sens.Status = cpu >= 95 || gpu >= 95 ? "bad"
                : cpu >= 85 || gpu >= 88 || hottestDrive >= 65 ? "warn" : "ok";
    var bits = new List<string>();
    if (cpu is double) bits.Add($"processor {cpu:0} °C");
    if (gpu is double) bits.Add($"graphics {gpu:0} °C");
    if (hottestDrive > 0) bits.Add($"hottest drive {hottestDrive:0} °C");
    var fans = readings.Where(x => x.Kind == "Fan").ToList();
    if (fans.Count > 0) bits.Add($"{fans.Count} fan(s) turning");
    sens.Summary = "Right now: " + string.Join(", ", bits) + ".";
    sens.Detail = string.Join("\n", readings.Select(x => $"{x.Device}  -  {x.Name}: {x.Value:0.#} {(x.Kind == "Fan" ? "rpm" : "°C")}"));
    sens.Advice = sens.Status == "ok" ? ""
      : "The PC is running hot. Heat causes sudden switch-offs and shortens the life of parts. Clean dust from the fans and vents, check every fan is turning, and make sure the case has room to breathe. A processor regularly above 90 °C may need fresh thermal paste or a better cooler.";
    list.Add(sens);
    return list;
  }

  /// <summary>The same sensor data as a table in the toolbox.</summary>
  async Task ShowSensors()
  {
    toolboxStatus.Text = ""; toolboxHost.Children.Clear();
    toolboxHost.Children.Add(Ui.Loading("Reading the temperature and fan sensors...", null));
    var readings = await Task.Run(Sensors.Read);
    var t = new TableData { Title = "Temperatures and fans", Columns = new[] { "Part", "Sensor", "Reading", "Verdict" },
                            Note = readings.Count == 0 ? Sensors.Error
                                   : "Live readings from the PC's own sensors. As a guide: a processor or graphics chip under 80 °C is comfortable, 85 to 95 °C is hot, and above 95 °C it will slow itself down or switch off. Drives should stay under 60 °C." };
    foreach (var r in readings.OrderBy(x => x.Kind == "Fan").ThenBy(x => x.Device))
      t.Rows.Add(new[] { r.Device, r.Name, r.Kind == "Fan" ? $"{r.Value:0} rpm" : $"{r.Value:0.#} °C",
                         r.Kind == "Fan" ? "" : r.Value >= (r.Kind == "Drive" ? 65 : 95) ? "Problem" : r.Value >= (r.Kind == "Drive" ? 55 : 85) ? "Check" : "Good" });
    // The loading message is replaced only once the read has finished.
    toolboxHost.Children.Clear(); toolboxHost.Children.Add(TableView(t, null, null));
    Log.Write($"Sensors read: {readings.Count} reading(s)");
  }
}
