/*
 * Builds the Health page and the Settings page of the main window and runs the actions behind
 * them. RunHealth goes through Engine.Groups in order and awaits the engine's results for each
 * group, adding local crash items for "Crashes" and sensor readings for "System". It draws each
 * group as a heading followed by cards in status order, and redraws the tally tiles after every
 * group. Only a run that completes stores lastHealth and lastHealthAt and then rescores and
 * refreshes Home. On the Settings side, the index of each modeChoice button is the background-mode
 * number that RefreshMode reads back from the engine and ApplyMode sends to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CareDesk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps a status string to a glyph, a label and a colour resource key. Null and any unlisted
    /// status, "info" included, fall to the Info/Blue entry.
    /// </summary>
    static (string Icon, string Label, string Color) Look(string? status) => status switch
    {
        "bad"  => ("\uE783", "Problem", "Red"),
        "warn" => ("\uE7BA", "Check", "Amber"),
        "ok"   => ("\uE73E", "Good", "Green"),
        "ack"  => ("\uE8FB", "Dealt with", "Muted"),
        _      => ("\uE946", "Info", "Blue"),
    };

    /// <summary>
    /// Sort key for cards: bad 0, warn 1, info 2, ack 3. Anything else, including "ok" and null,
    /// gets 4, so good results come after dealt-with ones. OrderBy is stable, so items of equal
    /// rank keep the engine's order.
    /// </summary>
    static int Rank(string? s) => s switch { "bad" => 0, "warn" => 1, "info" => 2, "ack" => 3, _ => 4 };

    async Task RunHealth()
    {
        // The flag is set before the first await on the UI thread, so a second click during a run
        // returns at once instead of running the check twice.
        if (healthBusy)
        {
            return;
        }
        healthBusy = true;
        // Both panels are cleared up front, so a rerun starts from an empty page. If an await
        // below throws, finally still clears healthBusy, but the spinner and earlier sections stay
        // on screen and lastHealth keeps the previous run.
        healthBody!.Children.Clear();
        healthSummary!.Children.Clear();
        var all = new List<HealthItem>();
        try
        {
            // One-based step counter for the progress message. For example, the second of five
            // groups shows "Step 2 of 5".
            int n = 0;
            foreach (string g in Engine.Groups)
            {
                n++;
                // Say plainly which area is being checked and where we are, so neither a
                // mid-run screenshot nor the person waiting sees a blank window.
                string msg = $"Step {n} of {Engine.Groups.Length}: checking {Engine.GroupTitles[g].ToLower()}...";
                healthStatus!.Text = msg;
                statusText!.Text = msg;
                // A loading placeholder fills the page while the group's await is pending, and it
                // is removed once that group's items are complete.
                var spin = Ui.Loading(msg);
                healthBody.Children.Add(spin);

                var items = await eng.Health(g);
                if (g == "Crashes")
                {
                    // The crash folder is read here, with the app's own rights.
                    items.AddRange(await Task.Run(CrashItems));
                }
                if (g == "System")
                {
                    // Current temperatures and fan speeds.
                    items.AddRange(await SensorItems());
                }
                healthBody.Children.Remove(spin);

                healthBody.Children.Add(Section(Engine.GroupTitles[g]));
                // Cards are ordered by the same effective status that colours each card and feeds
                // the tally, so the top of each section matches the red and amber counts.
                foreach (var it in items.OrderBy(i => Rank(Effective(i))))
                {
                    var card = HealthCard(it);
                    healthBody.Children.Add(card);
                    if (shotDir == null) // No stagger during screenshot tests, so captures are never empty.
                    {
                        Ui.Reveal(card, 10, 220);
                    }
                }
                // The tally is recomputed from the running total after each group, so its counts
                // grow step by step during the run.
                all.AddRange(items);
                Summarise(all);
            }

            // Results are published only after every group has finished, so an interrupted run
            // never replaces the last complete one.
            lastHealth = all;
            lastHealthAt = DateTime.Now;
            Rescore(true);
            // "HH:mm" gives a 24-hour time, for example 14:05.
            healthStatus!.Text = "Finished at " + lastHealthAt.ToString("HH:mm") + ". Problems and things to check are listed first in each section.";
            // Tag and Content are both set to the same caption.
            healthBtn!.Tag = "Run again";
            healthBtn.Content = "Run again";
            RefreshHome();
        }
        finally
        {
            healthBusy = false;
        }
    }

    // A BSOD is attributed to the newest driver loaded in the crashing kernel that lives outside
    // \Windows\, but the newest third-party driver is not always the culprit -- a crash can happen
    // while doing something else, and it is also possible that no driver is involved (RAM, CPU or
    // GPU have no driver at all).
    //
    // Reading the crash folder needs administrator rights; without them this check adds nothing.
    static List<HealthItem> CrashItems()
    {
        // Returns a list rather than a single item so the caller can AddRange it, and the list is
        // empty when there is nothing to report.
        var items = new List<HealthItem>();
        if (!Engine.IsAdmin)
        {
            return items;
        }
        // Takes the first entry in ReadAll's order that parsed without an error. If every dump
        // failed or none exist, nothing is reported.
        CrashInfo? c = Minidump.ReadAll().FirstOrDefault(x => x.Error == null);
        if (c == null)
        {
            return items;
        }

        var item = new HealthItem
        {
            Id = "dump",
            Title = "Latest blue screen: driver involved",
            Group = "Crashes",
            Detail = "Drivers on the crash stack, most recent first:\n" + string.Join("\n", c.OnStack.Take(12)),
        };
        // An empty Suspect means no driver outside the Windows folder was found on the stack,
        // which gives the second wording.
        if (c.Suspect != "")
        {
            // Crashes less than 30 days old are raised to "warn". One from 10 days ago is warn,
            // one from 45 days ago is info. TotalDays is fractional, so 29.9 days still counts as
            // recent.
            bool recent = (DateTime.Now - c.When).TotalDays < 30;
            item.Status = recent ? "warn" : "info";
            // "d MMM yyyy" prints the day without a leading zero, the short month name and a
            // four-digit year.
            item.Summary = $"The blue screen on {c.When:d MMM yyyy} involved {c.Suspect} ({c.SuspectDetail}).";
            item.Advice = "This is the strongest suspect, not proof. Update that driver from its maker's website. " +
                          "If the driver is already current and crashes continue, test the memory.";
        }
        else
        {
            item.Status = "info";
            item.Summary = $"The blue screen on {c.When:d MMM yyyy} had only Windows' own components on the crash stack.";
            item.Advice = "With no third-party driver involved, faulty memory or other hardware becomes more likely. Run the memory test from Repair tools.";
        }
        items.Add(item);
        return items;
    }

    void Summarise(List<HealthItem> all)
    {
        // Rebuilds all four tiles from scratch on each call, because it runs once per group during
        // a health run.
        healthSummary!.Children.Clear();
        // Four tiles are built. Items whose effective status is "ack" or anything unlisted are
        // counted in none of them.
        foreach (var status in new[] { "bad", "warn", "ok", "info" })
        {
            int count = all.Count(i => Effective(i) == status);
            var (icon, _, color) = Look(status);
            // The colour resource is cast to SolidColorBrush so its RGB can be reused at other
            // alphas. A resource of another brush type would throw here.
            var c = ((SolidColorBrush)Ui.R(color)).Color;

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = new SolidColorBrush(Color.FromArgb(46, c.R, c.G, c.B)),
                Child = new TextBlock
                {
                    Text = icon, FontFamily = (FontFamily)System.Windows.Application.Current.Resources["Icons"],
                    FontSize = 18, Foreground = Ui.R(color),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            });
            row.Children.Add(new TextBlock
            {
                Text = count.ToString(), FontSize = 30, FontWeight = FontWeights.Bold,
                Foreground = Ui.R("Text"), Margin = new Thickness(14, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            // Only "bad" has a singular form; the other labels read the same for any count.
            row.Children.Add(new TextBlock
            {
                Text = status switch
                {
                    "bad" when count == 1 => "problem",
                    "bad" => "problems",
                    "warn" => "to check",
                    "ok" => "good",
                    _ => "for information",
                },
                FontSize = 13, Foreground = Ui.R("Muted"), VerticalAlignment = VerticalAlignment.Center,
            });

            var card = Ui.Card(row, 16);
            card.Margin = new Thickness(0, 0, 10, 10);
            card.MinWidth = 178;
            // The border uses alpha 128 when the count is above zero and 48 at zero, so empty
            // tiles look faded.
            card.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(count > 0 ? 128 : 48), c.R, c.G, c.B));
            healthSummary.Children.Add(card);
        }
    }

    FrameworkElement HealthCard(HealthItem it)
    {
        var (icon, label, color) = Look(Effective(it));
        var grid = new Grid();
        // Three columns: a 4-pixel colour stripe, a 118-pixel status label, and the body, which
        // takes the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // A negative left margin moves the stripe 8 pixels to the left of its column.
        grid.Children.Add(new Border
        {
            Background = Ui.R(color), CornerRadius = new CornerRadius(2),
            Margin = new Thickness(-8, 0, 0, 0), Width = 4, HorizontalAlignment = HorizontalAlignment.Left,
        });

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 2, 0, 0),
        };
        status.Children.Add(Ui.Icon(icon, 16, color));
        status.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.R(color), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(status, 1);
        grid.Children.Add(status);

        var body = new StackPanel();
        Grid.SetColumn(body, 2);
        grid.Children.Add(body);

        body.Children.Add(Ui.T(it.Title, 15, "Text", true));
        var summary = Ui.T(it.Summary, 14, "Muted", false);
        summary.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(summary);

        // The "What to do" box appears only when Advice has non-blank text. Its heading reuses the
        // status colour.
        if (!string.IsNullOrWhiteSpace(it.Advice))
        {
            var advice = new StackPanel();
            advice.Children.Add(Ui.T("What to do", 12, color, true));
            var adviceText = Ui.T(it.Advice, 13, "Text", false);
            adviceText.Margin = new Thickness(0, 3, 0, 0);
            advice.Children.Add(adviceText);
            body.Children.Add(new Border
            {
                Background = Ui.R("CardAlt"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 12, 0, 0),
                Child = advice,
            });
        }

        // Detail is hidden by default and revealed on request, so a first-time user sees the
        // summary and advice rather than a wall of event-log text.
        if (!string.IsNullOrWhiteSpace(it.Detail))
        {
            // Consolas keeps event-log and driver listings aligned. The block starts collapsed.
            var det = new TextBlock
            {
                Text = it.Detail, FontSize = 12.5, FontFamily = new FontFamily("Consolas"),
                Foreground = Ui.R("Muted"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed, LineHeight = 19,
            };
            var link = new Button { Content = "Show details", Style = Ui.St("LinkBtn"), Margin = new Thickness(0, 8, 0, 0) };
            // The handler captures det and link, so each card toggles only its own detail.
            // Visibility decides the state, and the button caption follows it.
            link.Click += (_, _) =>
            {
                bool open = det.Visibility != Visibility.Visible;
                det.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                link.Content = open ? "Hide details" : "Show details";
            };
            body.Children.Add(link);
            body.Children.Add(det);
        }

        // Action buttons are always appended last, after the optional advice and detail.
        body.Children.Add(HealthActions(it));
        return Ui.Card(grid, 20);
    }

    FrameworkElement BuildSettings()
    {
        var scroll = Page("Settings", "Choose whether CareDesk only works when you open it, or also keeps an eye on the PC in the background.", out var page);
        page.Children.Add(Section("Background checks"));

        var choices = new[]
        {
            ("Only when I open it",
             "Nothing runs in the background and nothing is added to start-up. This is the lightest option."),
            ("Weekly check with a notification",
             "Every Sunday at midday (or the next time the PC is on) CareDesk runs the health check quietly. " +
             "You only hear from it if it finds a problem or something to check."),
            ("Always watching",
             "CareDesk sits by the clock and checks every 30 minutes for new crashes, account lockouts, a failing " +
             "drive or a nearly full disk, and tells you straight away. Uses a small amount of memory all the time."),
        };
        // The loop bound of 3 must match the choices array and the modeChoice slots. Index i is
        // the mode number: 0 only when opened, 1 weekly, 2 always watching.
        for (int i = 0; i < 3; i++)
        {
            var content = new StackPanel { MaxWidth = 760 };
            content.Children.Add(Ui.T(choices[i].Item1, 15, "Text", true));
            var desc = Ui.T(choices[i].Item2, 13, "Muted", false);
            desc.Margin = new Thickness(0, 3, 0, 0);
            content.Children.Add(desc);
            // The shared GroupName makes the three choices mutually exclusive.
            modeChoice[i] = new RadioButton { Style = Ui.St("Choice"), GroupName = "mode", Content = content };
            page.Children.Add(modeChoice[i]);
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(ABtn("Apply...", "Primary", "Applying...", ApplyMode));
        // Starts empty and is filled by RefreshMode with the mode the engine reports.
        modeStatus = Ui.T("", 13, "Muted", false);
        modeStatus.Margin = new Thickness(16, 0, 0, 0);
        modeStatus.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(modeStatus);
        page.Children.Add(row);

        var autoUpdate = BuildAutoUpdateOption();
        autoUpdate.Margin = new Thickness(0, 16, 0, 10);
        page.Children.Add(autoUpdate);

        // Extra settings are inserted between the auto-update option and the About card.
        AddSettingsExtras(page);

        page.Children.Add(Section("About"));
        var a = new StackPanel();
        a.Children.Add(Ui.T("CareDesk 1.5", 15, "Text", true));
        var aboutText = Ui.T(
            "CareDesk reads Windows' own records and uses Windows' own repair commands. Apart from checking for " +
            "app updates and the speed test, it does not use the internet, and it never deletes or changes anything " +
            "without showing you first and waiting for you to confirm. Everything it does is written to the activity log (Toolbox).",
            13, "Muted", false);
        aboutText.Margin = new Thickness(0, 6, 0, 0);
        a.Children.Add(aboutText);
        // The access line is green with administrator rights and amber without them.
        var access = Ui.T(
            Engine.IsAdmin ? "Running with full access (administrator rights)." : "Running in limited mode (no administrator rights).",
            13, Engine.IsAdmin ? "Green" : "Amber", false);
        access.Margin = new Thickness(0, 8, 0, 0);
        a.Children.Add(access);
        page.Children.Add(Ui.Card(a, 20));

        return scroll;
    }

    async Task RefreshMode()
    {
        // Falls back to mode 0 when the engine call or the property read throws, because the catch
        // swallows every exception.
        int mode = 0;
        try
        {
            var r = await eng.Run("task-get");
            mode = r.GetProperty("mode").GetInt32();
        }
        catch { }
        // The mode read back is not range-checked, so a value outside 0 to 2 makes this indexing
        // throw.
        modeChoice[mode].IsChecked = true;
        modeStatus!.Text = "Currently: " + new[] { "only when you open it", "weekly check", "always watching" }[mode] + ".";
    }

    async Task ApplyMode()
    {
        // FindIndex gives -1 when no choice is checked, and that is treated as mode 0.
        int want = Array.FindIndex(modeChoice, r => r.IsChecked == true);
        if (want < 0)
        {
            want = 0;
        }
        // Without administrator rights nothing is changed. RefreshMode puts the radio buttons back
        // to the mode actually in force.
        if (!Engine.IsAdmin)
        {
            Dialog.Info(this, "Needs full access", "Changing the background option adds or removes a Windows scheduled task, which needs administrator rights. Use Restart with full access at the top of the window.");
            await RefreshMode();
            return;
        }

        var changes = new List<string>();
        if (want == 0)
        {
            changes.Add("Removes CareDesk's scheduled tasks, if any. Nothing will run in the background.");
        }
        if (want == 1)
        {
            changes.Add("Adds a Windows scheduled task called \"CareDesk Weekly Check\" that runs CareDesk every Sunday at 12:00 with administrator rights. If the PC is off at that time, it runs the next time you are signed in.");
        }
        if (want == 2)
        {
            changes.Add("Adds a Windows scheduled task called \"CareDesk Monitor\" that starts CareDesk by the clock each time you sign in, with administrator rights, and starts it now.");
        }
        // Modes 1 and 2 get this extra note because the task stores the executable path sent with
        // task-set.
        if (want != 0)
        {
            changes.Add("If you move or rename the CareDesk folder afterwards, come back here and press Apply again.");
        }

        bool go = Dialog.Confirm(this, "Change the background option?",
            "This is what CareDesk will set up in Windows:", changes, "Apply");
        // On cancel the radio buttons are reset to the current mode, so the page does not show a
        // choice that was never applied.
        if (!go)
        {
            await RefreshMode();
            return;
        }

        // Any other instance without a window (the background tray instance) is stopped before the
        // option changes; if "always watching" is chosen, a new one is started below.
        foreach (Process p in Process.GetProcessesByName("CareDesk"))
        {
            try
            {
                // The current process and any instance with a main window are skipped. Errors such
                // as an already-exited process are swallowed, and every Process object is
                // disposed.
                if (p.Id != Environment.ProcessId && p.MainWindowHandle == System.IntPtr.Zero)
                {
                    p.Kill();
                }
            }
            catch { }
            finally { p.Dispose(); }
        }

        // The engine argument is the mode number, a pipe, then the executable path, for example
        // "1|" followed by App.ExePath.
        var res = await eng.Run("task-set", want + "|" + App.ExePath);
        bool ok = res.GetProperty("ok").GetBoolean();

        // Starting the tray instance now is what makes the tray icon appear straight away,
        // rather than only after the next sign-in.
        if (ok && want == 2)
        {
            try
            {
                // The returned Process object is disposed at once, and the started tray instance
                // keeps running. A failed start is ignored.
                Process.Start(new ProcessStartInfo(App.ExePath, "--tray") { UseShellExecute = false })?.Dispose();
            }
            catch { }
        }

        if (ok)
        {
            // Only successful changes are logged.
            Log.Write("Background option set to: " + new[] { "only when opened", "weekly check", "always watching" }[want]);
        }
        // Runs whether or not the change worked, so the radio buttons always reflect what the
        // engine reports.
        await RefreshMode();

        if (ok)
        {
            return;
        }
        // The engine's "error" value, or an empty string when it has none, is shown as the single
        // line of the failure dialog.
        string msg = res.TryGetProperty("error", out var e) ? e.ToString() : "";
        Dialog.Info(this, "Could not set it up", "Windows refused the change, so the background option was not changed.", new[] { msg });
    }
}
