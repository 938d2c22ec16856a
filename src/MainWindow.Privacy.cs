/*
 * Builds the privacy page and handles the actions offered on it. ScanPrivacy reads each browser
 * profile's cookies and its protection settings on worker threads, asks the engine for the
 * extensions table and, when a profile is locked, for the browser state, then clears privHost and
 * rebuilds it in one pass. Closing a hidden browser, removing a site's notification permission and
 * removing trackers each ask the user first, do the work, log it, and then call ScanPrivacy again
 * so the page shows what really happened. privScans keeps the latest scan for RemoveTrackers.
 * Store keeps the running removal total and date, and the weekly options' "1"/"0" flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CareDesk;

/// <summary>
/// The main application window.
/// </summary>
public partial class MainWindow : Window
{
    private async Task ScanPrivacy()
    {
        // Remove stays disabled while scanning and is switched back on at the end only if some
        // profile had trackers.
        privRemove.IsEnabled = false;
        privHost.Children.Clear();
        privHost.Children.Add(Ui.Loading("Reading the cookies in each browser..."));

        // Reading several cookie files is done off the UI thread.
        var scanned = await Task.Run(() => Privacy.Profiles().Select(Privacy.Scan).ToList());
        // RemoveTrackers works from this field, so removal only ever covers profiles found by the
        // most recent scan.
        privScans = scanned;

        var prot = await Task.Run(Privacy.Protections);
        TableData? ext = null;
        // If the extensions table cannot be read, ext stays null and the whole Tracker blockers
        // section is left out.
        try { ext = await eng.Table("extensions", "Browser extensions"); } catch { }

        JsonElement state = default;
        // The engine's browser state is only needed to tell an open browser from one running
        // hidden, so it is fetched only when some profile was locked; otherwise state keeps its
        // default.
        if (scanned.Any(s => s.InUse))
        {
            try { state = await eng.Run("browser-state"); } catch { }
        }

        // The page may have moved on while we waited; build it once, current.
        privHost.Children.Clear();

        int trackers = scanned.Sum(s => s.Trackers);
        int inUse = scanned.Count(s => s.InUse);
        // Per-company counts are merged across profiles and sorted by size: profile A {X:3} and
        // profile B {X:2, Y:1} give X:5 then Y:1.
        var companies = scanned.SelectMany(s => s.Companies)
                               .GroupBy(kv => kv.Key)
                               .Select(g => (Key: g.Key, Value: g.Sum(kv => kv.Value)))
                               .OrderByDescending(c => c.Value)
                               .ToList();

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition());

        // The big number is amber when any tracker was found and green at zero.
        head.Children.Add(new TextBlock
        {
            Text = trackers.ToString("N0"), FontSize = 54, FontWeight = FontWeights.Bold,
            Foreground = Ui.R(trackers > 0 ? "Amber" : "Green"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 24, 0)
        });

        var textCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(textCol, 1);
        // The lead text reads after the big number: 1 gives "1 tracking cookie found, …". With no
        // trackers it says nothing could be scanned when every profile is locked, and otherwise
        // falls back to "tracking cookies found".
        string lead = privScans.Count == 0
            ? "No supported browser found"
            : trackers > 0
                ? $"tracking cookie{(trackers == 1 ? "" : "s")} found, {Who(companies.Select(c => c.Key))}"
                : inUse == privScans.Count ? "nothing could be scanned yet" : "tracking cookies found";
        textCol.Children.Add(Ui.T(lead, 18, "Text", bold: true));

        // Entries keyed "Website analytics" are left out of the "Most from" list but still count
        // in the total above.
        var trackingCos = companies.Where(c => c.Key != "Website analytics").ToList();
        if (trackingCos.Count > 0)
        {
            // At most six names are shown. With nine companies, six are named and " and 3 more."
            // is appended.
            var names = trackingCos.Take(6).Select(c => c.Key).ToList();
            var whoTxt = Ui.T(
                "Most from: " + string.Join(", ", names)
                + (trackingCos.Count > 6 ? $" and {trackingCos.Count - 6} more." : "."),
                13, "Muted");
            whoTxt.Margin = new Thickness(0, 4, 0, 0);
            textCol.Children.Add(whoTxt);
        }

        if (inUse > 0)
        {
            // The wording depends on whether every profile or only some were locked by an open
            // browser.
            var b = Ui.T(inUse == privScans.Count
                ? "Every browser is open, and an open browser locks its cookie file. Close them and scan again."
                : $"{inUse} browser profile(s) could not be scanned because the browser is open.",
                13, "Amber");
            b.Margin = new Thickness(0, 4, 0, 0);
            textCol.Children.Add(b);
        }

        // Shown once something was actually removed.
        int removedSoFar = int.TryParse(Store.Get("privacy.removed", ""), out var r) ? r : 0;
        // The total is kept as text in Store; a missing or unparseable value counts as 0, which
        // hides this line.
        if (removedSoFar > 0)
        {
            var b = Ui.T($"Removed so far: {removedSoFar:N0}. Last time: {Store.Get("privacy.last", "")}.",
                         13, "Muted");
            b.Margin = new Thickness(0, 4, 0, 0);
            textCol.Children.Add(b);
        }

        head.Children.Add(textCol);
        var summary = Ui.Card(head, 22);
        summary.BorderBrush = Ui.R(trackers > 0 ? "Amber" : "Line");
        privHost.Children.Add(summary);

        var how = Ui.T("Tracking cookies are small files that let advertising and analytics companies recognise you from one website to the next. Removing them does not sign you out, and saved passwords are untouched. They come back as you browse, so run this now and then, and use the protection below to stop most of them arriving in the first place.",
                      13, "Muted");
        how.Margin = new Thickness(2, 2, 0, 6); how.MaxWidth = 820; how.HorizontalAlignment = HorizontalAlignment.Left;
        privHost.Children.Add(how);

        privHost.Children.Add(Section("Cookies in your browsers"));
        if (privScans.Count == 0)
            privHost.Children.Add(Empty("CareDesk looks in Chrome, Edge, Brave and Firefox. None of them has been used on this account."));

        // The first matching case wins for each profile: running hidden, open, unreadable, no
        // trackers, then trackers. The locked checks come before the error check.
        foreach (var s in privScans)
        {
            string browser = BrowserLabel(s.P);
            if (s.InUse && BrowserHidden(state, s.P.Browser))
            {
                privHost.Children.Add(InfoRow(browser,
                    s.P.Browser + " has no window open, but it is still running out of sight in the background, and that keeps its cookie file locked.",
                    RightSide(Ui.Pill("Running hidden", "Amber"), Small("Close it for me", () => _ = CloseHidden(s.P.Browser)))));
            }
            else if (s.InUse)
            {
                privHost.Children.Add(InfoRow(browser,
                    s.P.Browser + " is open, so its cookies cannot be read. Close every " + s.P.Browser + " window, then press Scan for trackers again.",
                    Ui.Pill("Close it to scan", "Amber")));
            }
            else if (s.Error != "")
            {
                privHost.Children.Add(InfoRow(browser, "This cookie file could not be read: " + s.Error, Ui.Pill("Not read", "Muted")));
            }
            else if (s.Trackers == 0)
            {
                privHost.Children.Add(InfoRow(browser,
                    $"{s.Total:N0} cookies, none of them from a known tracker.",
                    Ui.Pill("Clean", "Green")));
            }
            else
            {
                // With 500 cookies of which 40 are trackers, this reads "the other 460 are left
                // alone."
                privHost.Children.Add(InfoRow(browser,
                    $"{s.Total:N0} cookies. {s.Trackers:N0} are trackers, {Who(s.Companies.Keys)}; the other {s.Total - s.Trackers:N0} are left alone.",
                    Ui.Pill($"{s.Trackers:N0} tracker{(s.Trackers == 1 ? "" : "s")}", "Amber")));
            }
        }

        // The heading appears only when at least one browser reported its protection settings.
        if (prot.Count > 0) privHost.Children.Add(Section("Protection built into your browsers"));
        foreach (var p in prot)
        {
            // Status "ok" shows On, "warn" shows Could be stronger, and any other value shows
            // Standard.
            Border badge = p.Status == "ok" ? Ui.Pill("On", "Green")
                        : p.Status == "warn" ? Ui.Pill("Could be stronger", "Amber")
                        : Ui.Pill("Standard", "Muted");
            // A help button is added only when the browser supplies How text; the dialog appends
            // the same three checks for every browser.
            UIElement right = p.How == "" ? badge : RightSide(badge, Small("How to change it", () => Dialog.Info(this, p.Browser, p.How + "\n\nThree things to check:\n1. \"Send a Do Not Track request\" should be on.\n2. A stricter tracking protection level such as Strict, where you can choose one.\n3. The cookie behaviour: \"Block third-party cookies\" in Chrome, Edge or Brave, or Total Cookie Protection in Firefox.\n\nChanging it never stops a site working; if some site breaks, switch it back and write to the company that made it.")));
            privHost.Children.Add(InfoRow(p.Browser, p.Summary, right));
        }

        // Tracker blockers have to be added as an extension.
        var blockers = new Regex("ublock|adguard|privacy badger|ghostery|adblock|duckduckgo|antitrack|browser guard",
                             RegexOptions.IgnoreCase);
        // Only Chrome and Edge get a blocker row, each with a search link to its own extension
        // store.
        var stores = new (string br, string url)[]
        {
            ("Chrome", "https://chromewebstore.google.com/search/uBlock%20Origin%20Lite"),
            ("Edge",   "https://microsoftedge.microsoft.com/addons/search/uBlock%20Origin%20Lite"),
        };
        // Browsers that reported protection settings count as installed for the blocker rows.
        var installed = new HashSet<string>(prot.Select(p => p.Browser));
        // The heading uses the same test as the loop below, so it appears exactly when at least
        // one blocker row will follow.
        if (ext != null && stores.Any(st => installed.Contains(st.br)))
        {
            privHost.Children.Add(Section("Tracker blockers"));
        }

        foreach (var (browser, url) in stores)
        {
            if (ext == null || !installed.Contains(browser)) continue;
            // Only this browser's extensions (first column) are matched on their name (third
            // column), with duplicates from several profiles dropped.
            var found = ext.Rows.Where(r => r[0] == browser && blockers.IsMatch(r[2])).Select(r => r[2]).Distinct().ToList();
            // A browser counts as protected when any of its extensions matches the blocker
            // pattern, case-insensitively.
            if (found.Count > 0)
            {
                privHost.Children.Add(InfoRow(browser, "Tracker blocker installed: " + string.Join(", ", found) + ".", Ui.Pill("Installed", "Green")));
            }
            else
            {
                privHost.Children.Add(InfoRow(browser,
                    "No tracker blocker extension found in " + browser + ". A free one such as uBlock Origin Lite stops most trackers and adverts before they load.",
                    RightSide(Ui.Pill("None", "Muted"), Small("Find a free one", () => OpenWeb(url)))));
            }
        }

        // Website notification permission, which is how most fake virus
        // warnings get onto the screen.
        var notif = await Task.Run(Privacy.NotifySites);
        // Notification permissions are read after everything above is on the page, so this section
        // is added last.
        privHost.Children.Add(Section("Websites allowed to send notifications"));
        var nh = Ui.T("Fake \"your PC is infected\" pop-ups by the clock nearly always come from a website that was allowed to send notifications. Remove any you do not recognise or no longer want. The website can ask again later, and nothing else about it changes.",
                      13, "Muted");
        nh.Margin = new Thickness(2, 0, 0, 10); nh.MaxWidth = 820; nh.HorizontalAlignment = HorizontalAlignment.Left;
        privHost.Children.Add(nh);
        // With no permissions found, a single Clean row stands in for the list.
        if (notif.Count == 0)
            privHost.Children.Add(InfoRow("None", "No website is allowed to send notifications in Chrome, Edge or Brave.", Ui.Pill("Clean", "Green")));
        foreach (var s in notif)
        {
            // Each row's Remove button acts on that site and profile only.
            privHost.Children.Add(InfoRow(s.Site,
                "Allowed in " + BrowserLabel(s.P) + ".",
                Small("Remove", () => _ = RemoveNotify(s))));
        }

        privRemove.IsEnabled = scanned.Any(s => s.Trackers > 0);
        // With three profiles and one locked, this logs "in 2 of 3 browser profile(s)".
        Log.Write($"Privacy scan: {trackers} tracking cookie(s) from {companies.Count} compan(ies) in {privScans.Count - inUse} of {privScans.Count} browser profile(s)");
    }

    private void OpenWeb(string url)
    {
        try
        {
            // The URL is passed to explorer.exe in quotes as one argument; any failure to start it
            // is shown in a dialog rather than thrown.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false });
            Log.Write("Opened web page: " + url);
        }
        catch (Exception ex) { Dialog.Info(this, "Could not open it", ex.Message); }
    }

    // Asks the engine to close a browser that is running hidden, then
    // rescans the page rather than assuming it worked.
    private async Task CloseHidden(string browser)
    {
        // Cancelling returns at once, with no engine call and no rescan.
        if (!Dialog.Confirm(this, "Close the hidden " + browser + "?",
            browser + " has no window open, so no tabs or unsaved work can be lost. CareDesk will close the copy running in the background. " + browser + " starts normally the next time you open it.",
            new[] { "Closes: " + browser + " (background only)", "Leaves alone: any other program that uses its own private copy of the browser" }, "Close it"))
            return;

        var result = await eng.Run("browser-close", browser);
        // Success requires an "ok" property that is JSON true; a missing property or any other
        // value counts as failure, and the engine's "error" text is shown when present.
        bool ok = result.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        Log.Write("Privacy: hidden " + browser + " " + (ok ? "closed" : "could not be closed"));
        if (!ok) Dialog.Info(this, "Not closed", result.TryGetProperty("error", out var e) ? e.ToString() : "It could not be closed.");
        // The page is rescanned whether or not the close succeeded.
        await ScanPrivacy();
    }

    private async Task RemoveNotify(SiteNotify s)
    {
        string where = BrowserLabel(s.P);
        if (!Dialog.Confirm(this, "Stop this website sending notifications?",
            s.Site + " will no longer be able to show notifications in " + where + ". If you visit it again it may ask for permission again; choose Block then if you do not want them. A safety copy of the browser's settings file is taken first and put back if anything goes wrong.",
            new[] { "Website: " + s.Site, "Browser: " + where }, "Remove"))
            return;

        // Privacy.RemoveNotify returns an empty string on success and otherwise a reason. Only
        // this site's key is passed, and the work runs on a worker thread.
        string why = await Task.Run(() => Privacy.RemoveNotify(s.PrefFile, s.P.File, new[] { s.Key }));
        Log.Write($"Privacy: notifications from {s.Site} in {where} - " + (why == "" ? "permission removed" : "not changed, " + why));
        // An open browser gets its own advice, because it would overwrite the change on closing;
        // any other reason is shown as is.
        if (why == "the browser is open")
            Dialog.Info(this, "Close " + s.P.Browser + " first",
                s.P.Browser + " is running, and it would overwrite the change when it closes. Close it, press Scan for trackers, then try again. If it is running hidden, the Close it for me button further up this page will close it.");
        else if (why != "") Dialog.Info(this, "Not changed", "The permission could not be removed: " + why + ".");
        // The rescan runs after every attempt, so the row disappears only if the permission is
        // really gone.
        await ScanPrivacy();
    }

    private async Task RemoveTrackers()
    {
        // With no profile holding trackers in the last scan, the method returns without asking
        // anything.
        var chosen = privScans.Where(s => s.Trackers > 0).ToList();
        if (chosen.Count == 0) return;

        if (!Dialog.Confirm(this, "Remove tracking cookies?",
            "CareDesk will remove only the cookies from known advertising and analytics companies. You stay signed in to your websites and saved passwords are not touched. A safety copy of each cookie file is taken first and put back automatically if anything goes wrong. Keep the browsers closed until it finishes.",
            chosen.Select(s => $"{BrowserLabel(s.P)}:  {s.Trackers:N0} of {s.Total:N0} cookies"), "Remove"))
            return;

        int removed = 0;
        var problems = new List<string>();
        foreach (var s in chosen)
        {
            // The status bar names the profile being worked on, since profiles are handled one
            // after another.
            statusText.Text = "Removing trackers from " + BrowserLabel(s.P) + "...";
            // Each profile is cleaned on a worker thread in turn. Counts are summed and failures
            // collected, so one failing profile does not stop the rest.
            var (n, why) = await Task.Run(() => Privacy.Remove(s.P));
            removed += n;
            if (why != "") problems.Add(BrowserLabel(s.P) + ": " + why);
            Log.Write("Privacy: " + BrowserLabel(s.P) + " - " + (why == "" ? n + " tracking cookie(s) removed" : "not changed, " + why));
        }

        // The stored total and date change only when something was removed: a stored 120 plus 35
        // removed becomes 155.
        if (removed > 0)
        {
            int before = int.TryParse(Store.Get("privacy.removed", ""), out var b) ? b : 0;
            Store.Set("privacy.removed", (before + removed).ToString());
            Store.Set("privacy.last", DateTime.Now.ToString("d MMM yyyy"));
        }

        // The page is rescanned before the summary dialog opens, so the page behind it already
        // shows the new state.
        await ScanPrivacy();
        Dialog.Info(this, "Trackers removed", $"{removed:N0} tracking cookie(s) removed." +
            (problems.Count > 0 ? " These were left as they were:" : ""), problems);
    }

    // Two Weekly-check options, both off until ticked and asked about first.
    private FrameworkElement BuildAutoUpdateOption()
    {
        // Both options use the same builder and differ only in their Store key and wording.
        var stack = new StackPanel();
        stack.Children.Add(WeeklyOption(
            key: "autoupdate",
            title: "Install security updates during the weekly check",
            desc: "Off unless you tick it. Only works with the Weekly check option above. "
                + "Each week CareDesk then updates web browsers and the runtimes other programs depend on "
                + "(Chrome, Edge, Firefox, Brave, .NET, Visual C++, Java), and tells you what it updated. "
                + "Every other program waits for you on the App updates page, and anything you chose to ignore is skipped.",
            askTitle: "Install security updates automatically?",
            askText: "During the weekly check CareDesk will ask Windows' package manager (winget) to update these, quietly, without asking each time:",
            askLines: new[] {
                "Web browsers: Chrome, Edge, Firefox, Brave",
                "Runtimes: Microsoft .NET, Visual C++, Edge WebView2, Java",
                "Nothing else. Programs on your ignore list are skipped.",
                "You can switch this off again here at any time."
            }));

        stack.Children.Add(WeeklyOption(
            key: "autoclean",
            title: "Run a quick clean during the weekly check",
            desc: "Off unless you tick it. Only works with the Weekly check option above. "
                + "Each week CareDesk then clears temporary files more than a day old, Windows error reports and the thumbnail cache. "
                + "It never empties the Recycle Bin or touches browsers by itself.",
            askTitle: "Clean automatically each week?",
            askText: "During the weekly check CareDesk will delete these without asking each time. They are the same items as Quick clean, apart from the Recycle Bin, which is left for you:",
            askLines: new[] {
                "Temporary files more than a day old (yours and Windows')",
                "Windows error reports",
                "Thumbnail cache (Windows rebuilds it as you browse folders)",
                "You can switch this off again here at any time."
            }));

        return stack;
    }

    private FrameworkElement WeeklyOption(string key, string title, string desc,
                                          string askTitle, string askText,
                                          string[] askLines)
    {
        // The checkbox sits in an auto-width column and the text takes the rest.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The box starts ticked only when the stored value is exactly "1"; a missing or other
        // value leaves it unticked.
        var cb = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 16, 0),
            IsChecked = Store.Get(key, "") == "1"
        };
        // The checkbox carries no text of its own, so it is given the
        // title as its name for screen readers.
        System.Windows.Automation.AutomationProperties.SetName(cb, title);
        grid.Children.Add(cb);

        var copy = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(copy, 1);
        copy.Children.Add(Ui.T(title, 15, "Text", bold: true));

        var d = Ui.T(desc, 13, "Muted");
        d.Margin = new Thickness(0, 3, 0, 0);
        copy.Children.Add(d);
        grid.Children.Add(copy);

        // quiet is set while the handler unticks the box itself, and the handler returns at once
        // while it is set.
        bool quiet = false;
        cb.Click += (_, _) =>
        {
            if (quiet) return;
            bool on = cb.IsChecked == true;
            // Ticking needs confirmation, but unticking is saved without asking. If confirmation
            // is declined, the box is unticked and nothing is stored.
            if (on && !Dialog.Confirm(this, askTitle, askText, askLines, "Switch on"))
            {
                quiet = true;
                cb.IsChecked = false;
                quiet = false;
                return;
            }
            // The choice is stored as "1" or "0", the same form read when the box is built.
            Store.Set(key, on ? "1" : "0");
            Log.Write("Weekly option \"" + title + "\" switched " + (on ? "on" : "off"));
        };
        return Ui.Card(grid, 16);
    }
}
