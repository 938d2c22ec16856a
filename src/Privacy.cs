/*
 * Finds the current user's Chromium and Firefox cookie databases and settings files, sorts cookies
 * into tracking or ordinary by matching the host's domain suffixes and the cookie's name against
 * built-in lists, and counts or deletes the tracking ones with SQLite. It also reports each
 * browser's tracking-protection level from its settings file, and lists and removes websites'
 * notification permissions in Chromium profiles. Profiles supplies the files that Scan and Remove
 * work on, and both of those rely on Company for the classification. Remove and RemoveNotify
 * follow the same order: first confirm sole access, then copy a backup, then change the file, then
 * restore the backup on any failure or delete it on success. SelfTest builds throwaway files to
 * exercise all of this.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CareDesk;

/// <summary>
/// Advertising and tracking cookies are documented data-sharing with companies a
/// person never chose, so removing them outright is the strongest step an
/// application can take on someone's behalf.
/// </summary>
public static class Privacy
{
    // Tracking companies and the domains their cookies come from.
    private const string TrackerList =
        "Google:doubleclick.net,googlesyndication.com,googleadservices.com,google-analytics.com,googletagmanager.com,googletagservices.com,adservice.google.com,adservice.google.co.uk,2mdn.net,admob.com;" +
        "Microsoft:clarity.ms,bat.bing.com,atdmt.com,adnxs.com,adnxs-simple.com;" +
        "Meta:atlassolutions.com,facebook.net;" +
        "Amazon:amazon-adsystem.com,assoc-amazon.com;" +
        "Adobe:demdex.net,everesttech.net,omtrdc.net,2o7.net,tubemogul.com;" +
        "Oracle:bluekai.com,addthis.com,moatads.com,grapeshot.co.uk;" +
        "Criteo:criteo.com,criteo.net;" +
        "Taboola:taboola.com;" +
        "Outbrain:outbrain.com,zemanta.com;" +
        "Comscore:scorecardresearch.com;" +
        "Quantcast:quantserve.com,quantcount.com;" +
        "Nielsen:imrworldwide.com,exelator.com;" +
        "Magnite:rubiconproject.com,spotxchange.com,spotx.tv,tremorhub.com,telaria.com;" +
        "PubMatic:pubmatic.com;OpenX:openx.net;The Trade Desk:adsrvr.org;" +
        "Index Exchange:casalemedia.com,indexww.com;LiveRamp:rlcdn.com,pippio.com;" +
        "MediaMath:mathtag.com;IPONWEB:bidswitch.net;TripleLift:3lift.com;" +
        "Sharethrough:sharethrough.com;Equativ:smartadserver.com;Neustar:agkn.com;" +
        "Lotame:crwdcntrl.net;Tapad:tapad.com;Adform:adform.net;Hotjar:hotjar.com;" +
        "Mixpanel:mixpanel.com;ShareThis:sharethis.com;Yieldmo:yieldmo.com;" +
        "Teads:teads.tv;Media.net:media.net;Sovrn:lijit.com,sovrn.com;" +
        "Yahoo:advertising.com,adtechus.com,yieldmanager.com,analytics.yahoo.com,ads.yahoo.com;" +
        "Virtual Minds:yieldlab.net,adscale.de;ID5:id5-sync.com;LiveIntent:liadm.com,liveintent.com;" +
        "Salesforce:krxd.net;Eyeota:eyeota.net;Epsilon:dotomi.com;LinkedIn ads:ads.linkedin.com,adsymptotic.com;" +
        "Simpli.fi:simpli.fi;StackAdapt:stackadapt.com;GumGum:gumgum.com;33Across:33across.com;" +
        "Beeswax:bidr.io;Semasio:semasio.net;Dataxu:w55c.net;Xaxis:mookie1.com;" +
        "Sizmek:serving-sys.com,sizmek.com;Flashtalking:flashtalking.com;DoubleVerify:doubleverify.com;" +
        "Integral Ad Science:adsafeprotected.com;Chartbeat:chartbeat.com,chartbeat.net;New Relic:nr-data.net;" +
        "TikTok ads:analytics.tiktok.com;X ads:ads-twitter.com,analytics.twitter.com;" +
        "Snap ads:sc-static.net,tr.snapchat.com;Pinterest ads:ct.pinterest.com;" +
        "AdRoll:d.adroll.com;Zeotap:zeotap.com;OnAudience:onaudience.com;Smaato:smaato.net;" +
        "Improve Digital:improvedigital.com,360yield.com;LoopMe:loopme.me;Nativo:postrelease.com;" +
        "Undertone:undertone.com;Rocket Fuel:rfihub.com,rfihub.net;Intent IQ:intentiq.com;" +
        "RTB House:creativecdn.com;Adman:a-mo.net,admanmedia.com;ConnectAd:connectad.io;" +
        "Rich Audience:richaudience.com;OneTag:onetag-sys.com;Adkernel:adkernel.com;" +
        "DeepIntent:deepintent.com;Basis:sitescout.com;Appier:appier.net;" +
        "Permutive:permutive.com,permutive.app;Contextweb:contextweb.com;Turn:turn.com;" +
        "EMX:emxdgt.com;Between:betweendigital.com;Amobee:tidaltv.com;Viant:adgrx.com;Bidtheatre:bidtheatre.com";

    // Cookies that identify an analytics product rather than a particular site.
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "_ga", "_gid", "_fbp", "_fbc", "_uetsid", "_uetvid", "_hjid", "_pin_unauth",
        "_scid", "_ttp", "_clck", "_clsk", "_mkto_trk", "hubspotutk", "__hstc", "__qca",
        "_cb", "_chartbeat2", "ajs_anonymous_id", "optimizelyEndUserId", "_parsely_visitor",
        "__gads", "__gpi", "_rdt_uuid", "_lfa", "_omappvp"
    };

    // Cookies whose name starts with an analytics product's prefix.
    private static readonly string[] Prefixes =
        { "_ga_", "_gat", "_gcl_", "_hjSessionUser_", "_hjSession_", "__utm", "_pk_id", "_pk_ses", "amplitude_id", "_tt_enable", "mp_" };

    /// <summary>
    /// Built once from the constant text when the class is first used. Keys compare
    /// case-insensitively, so a lookup does not depend on the case the browser stored.
    /// </summary>
    private static readonly Dictionary<string, string> Domains = Build();

    // Three Chromium browsers store cookies the same way; only the folder
    // holding them differs.
    private static readonly (string browser, string root)[] Chromium =
    {
        ("Chrome", @"Google\Chrome\User Data"),
        ("Edge", @"Microsoft\Edge\User Data"),
        ("Brave", @"BraveSoftware\Brave-Browser\User Data")
    };

    /// <summary>
    /// Turns the TrackerList text into a host-to-company map. Groups are split on ';' and hosts on
    /// ','. A group with no ':' is skipped. A host named twice keeps the company of its last group.
    /// </summary>
    private static Dictionary<string, string> Build()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in TrackerList.Split(';'))
        {
            // Text before the first ':' is the company and the rest is its hosts. For example,
            // "A:x.com,y.com" maps x.com to A and y.com to A. Hosts are trimmed, but the company
            // name is kept exactly as written.
            var cut = group.IndexOf(':');
            if (cut < 0) continue;
            foreach (var host in group[(cut + 1)..].Split(','))
                d[host.Trim()] = group[..cut];
        }
        return d;
    }

    /// <summary>The company behind a cookie, or null when it is not a tracking cookie.</summary>
    public static string? Company(string host, string name)
    {
        // Turns ".Sub.X.com " into "sub.x.com", so a domain cookie and a host-only cookie are
        // looked up alike. A null host becomes empty, which matches no domain.
        host = (host ?? "").Trim().TrimStart('.').ToLowerInvariant();
        // Tries the host and then each parent, dropping the leftmost label each time. For
        // "a.b.c.com" it tries "a.b.c.com", "b.c.com" and "c.com", and stops before "com" because
        // a single label has no dot. A host match returns at once, so it always wins over a name
        // match.
        for (var h = host; h.Contains('.'); h = h[(h.IndexOf('.') + 1)..])
            if (Domains.TryGetValue(h, out var company)) return company;
        // Name checks run only when no domain matched. A null name is treated as empty, and that
        // reaches null at the end.
        name ??= "";
        if (Names.Contains(name)) return "Website analytics";
        // Prefixes compare case-insensitively, so "_GA_X1" matches "_ga_". A name starting "mp_"
        // counts only when it also has the ending checked below.
        foreach (var p in Prefixes)
            // Bare "mp_" is the name Mixpanel gives its own cookie, but many
            // legitimate cookies start the same way, so it must name a product.
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase) &&
                (p != "mp_" || name.EndsWith("_mixpanel", StringComparison.OrdinalIgnoreCase)))
                return "Website analytics";
        return null;
    }

    /// <summary>
    /// Per-user data folders. The Chromium browsers are looked for under the local one and Firefox
    /// under the roaming one.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>Every browser cookie file the current person keeps, across Chrome, Edge, Brave and Firefox.</summary>
    public static List<BrowserProfile> Profiles()
    {
        var found = new List<BrowserProfile>();
        foreach (var (browser, root) in Chromium)
        {
            // The browser's user-data folder. A browser with no such folder for this user is
            // skipped.
            var m = Path.Combine(Local, root);
            if (!Directory.Exists(m)) continue;
            foreach (var p in Directory.GetDirectories(m))
            {
                var n = Path.GetFileName(p);
                // Only "Default" and "Profile N" folders count as profiles; other folders under
                // User Data are ignored.
                if (n != "Default" && !n.StartsWith("Profile ")) continue;
                // The Network\Cookies location is tried first, then Cookies directly in the
                // profile folder. When both exist, the Network one is used.
                var f = Path.Combine(p, "Network", "Cookies");
                if (!File.Exists(f)) f = Path.Combine(p, "Cookies");
                // Stores the table and host column names, so Scan and Remove can build their SQL
                // from the profile alone.
                if (File.Exists(f)) found.Add(new BrowserProfile(browser, n, f, "cookies", "host_key"));
            }
        }
        // Every folder under Firefox's Profiles that contains cookies.sqlite counts, whatever its
        // name; the folder name becomes the profile name.
        var ff = Path.Combine(Roaming, @"Mozilla\Firefox\Profiles");
        if (Directory.Exists(ff))
            foreach (var p in Directory.GetDirectories(ff))
            {
                var f = Path.Combine(p, "cookies.sqlite");
                if (File.Exists(f)) found.Add(new BrowserProfile("Firefox", Path.GetFileName(p), f, "moz_cookies", "host"));
            }
        return found;
    }

    // Whether a file can be opened with the given access and sharing right now.
    // A browser that is open keeps its file to itself, so it is never changed.
    private static bool CanOpen(string file, FileAccess access, FileShare share)
    {
        // Opens the stream and closes it at once. Any failure, such as a missing file, a sharing
        // violation or denied access, reads as false.
        try { using var probe = new FileStream(file, FileMode.Open, access, share); return true; }
        catch { return false; }
    }

    /// <summary>Counts the tracking cookies without changing anything.</summary>
    public static TrackerScan Scan(BrowserProfile p)
    {
        var r = new TrackerScan { P = p };
        // Asking for read access while allowing others every kind of sharing fails only when
        // another handle refuses sharing. That case is reported as InUse with no counts.
        if (!CanOpen(p.File, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        { r.InUse = true; return r; }
        try
        {
            using var db = new Sqlite(p.File, false, false);
            // Visits every row. text(0) is the host and text(1) the name, in the order the SELECT
            // lists them.
            db.Query($"SELECT {p.HostCol}, name FROM {p.Table}", (text, _) =>
            {
                // Total counts every cookie, tracking or not.
                r.Total++;
                var company = Company(text(0), text(1));
                if (company == null) return;
                r.Trackers++;
                // GetValueOrDefault gives 0 the first time a company is seen, so its first cookie
                // stores 1.
                r.Companies[company] = r.Companies.GetValueOrDefault(company) + 1;
            });
        }
        catch (Exception ex) { r.Error = ex.Message; }
        // If opening or querying throws, the counts gathered so far are kept and the exception's
        // message goes into Error.
        return r;
    }

    /// <summary>Takes the tracking cookies away after keeping a copy of the file.</summary>
    public static (int removed, string error) Remove(BrowserProfile p)
    {
        // FileShare.None fails while any other handle is open, so with a running browser nothing
        // is copied or changed.
        if (!CanOpen(p.File, FileAccess.ReadWrite, FileShare.None))
            return (0, "the browser is open");
        // The backup sits beside the cookie file, and an older one with the same name is
        // overwritten.
        var backup = p.File + ".caredesk-backup";
        try { File.Copy(p.File, backup, true); }
        catch (Exception ex) { return (0, "a safety copy could not be made (" + ex.Message + ")"); }
        // error stays "" only on success; any other value sends control to the restore step below.
        int removed = 0; string error = "";
        try
        {
            using var db = new Sqlite(p.File, true, false);
            // Classification happens in C# through Company. The rowids of matching rows are
            // collected during the read and deleted in a second step.
            var ids = new List<long>();
            db.Query($"SELECT rowid, {p.HostCol}, name FROM {p.Table}",
                (text, num) => { if (Company(text(1), text(2)) != null) ids.Add(num(0)); });
            if (ids.Count > 0)
            {
                // Delete in chunks so the statement stays well under SQLite's
                // limit on the length of a statement.
                db.Exec("BEGIN IMMEDIATE");
                // Deletes in batches of 400 rowids. For example, 950 matches give three DELETEs of
                // 400, 400 and 150, all inside the one transaction opened above. A failure before
                // COMMIT also falls through to the backup restore.
                for (int i = 0; i < ids.Count; i += 400)
                    db.Exec($"DELETE FROM {p.Table} WHERE rowid IN ({string.Join(",", ids.Skip(i).Take(400))})");
                db.Exec("COMMIT");
                // Make sure the file is still sound afterwards.
                var check = "";
                // The callback overwrites check for every row, so a result with several rows ends
                // on its last row. Only a single "ok" passes.
                db.Query("PRAGMA integrity_check", (t, _) => check = t(0));
                // Throwing here takes the same restore path as any other failure, even though the
                // deletes are already committed.
                if (check != "ok") throw new IOException("the cookie file did not pass its check afterwards");
                // removed is set only after both the commit and the check succeed, so the count is
                // 0 on any failure.
                removed = ids.Count;
            }
        }
        catch (Exception ex) { error = ex.Message; }
        // The database has already been disposed, because the using declaration ends with the try
        // block, so the backup can be copied over the file. If restoring fails, the message gives
        // the backup's path so the copy is not lost.
        if (error != "")
        {
            // Leave the browser exactly as it was found.
            try { File.Copy(backup, p.File, true); File.Delete(backup); return (0, error + "; the cookie file was put back as it was"); }
            catch { return (0, error + "; the safety copy is at " + backup); }
        }
        // A failure to delete the backup after a good run is ignored, and success is still
        // reported.
        try { File.Delete(backup); } catch { }
        return (removed, "");
    }

    // ---------- stronger protection ----------

    /// <summary>
    /// The strongest setting for each browser's own tracking protection. This is
    /// what stops trackers being set at all, where removing cookies only clears
    /// what has already been collected.
    /// </summary>
    public static List<Protection> Protections()
    {
        // Each browser found installed gets at most one entry. The second argument is "ok", "warn"
        // or "info", and the last holds the steps to take, empty when nothing needs doing.
        var list = new List<Protection>();

        // Chrome. Mode 1 is "block third-party cookies".
        if (Directory.Exists(Path.Combine(Local, Chromium[0].root)))
        {
            // Chromium[0], [1] and [2] are read as Chrome, Edge and Brave, so the array must keep
            // its declared order.
            var p = Prefs(Chromium[0].root);
            if (p == null) list.Add(new Protection("Chrome", "info", "CareDesk could not read Chrome's setting.", "Open Chrome and type chrome://settings/cookies in the address bar, then press Enter. Choose \"Block third-party cookies\". If a website you trust stops working properly afterwards, you can allow that one site on the same page."));
            else if (Num(p, "profile", "cookie_controls_mode") == 1)
                list.Add(new Protection("Chrome", "ok", "Third-party cookies are blocked. This is the strongest setting Chrome has.", ""));
            else list.Add(new Protection("Chrome", "warn", "Chrome still allows third-party cookies, which are the main way advertisers follow you from one website to the next.", "Open Chrome and type chrome://settings/cookies in the address bar, then press Enter. Choose \"Block third-party cookies\". If a website you trust stops working properly afterwards, you can allow that one site on the same page."));
        }

        // Edge. Mode 3 is Strict; mode 1 is Basic.
        if (Directory.Exists(Path.Combine(Local, Chromium[1].root)))
        {
            // Num returns null for a null element, so reading these before the null check just
            // yields two nulls.
            var p = Prefs(Chromium[1].root);
            var enabled = Num(p, "enhanced_tracking_prevention", "enabled");
            var mode = Num(p, "enhanced_tracking_prevention", "user_pref");
            // The order of tests matters. An explicit off (false or 0) warns whatever the mode is.
            // A missing "enabled" falls through to the mode checks, and a missing or unlisted mode
            // is reported as the standard level.
            if (p == null) list.Add(new Protection("Edge", "info", "CareDesk could not read Edge's setting.", "Open Edge and type edge://settings/privacy in the address bar, then press Enter. Under Tracking prevention, make sure the switch is on and choose Strict. If a website you trust stops working properly afterwards, add it under Exceptions on the same page."));
            else if (enabled == 0) list.Add(new Protection("Edge", "warn", "Tracking prevention is switched off in Edge.", "Open Edge and type edge://settings/privacy in the address bar, then press Enter. Under Tracking prevention, make sure the switch is on and choose Strict. If a website you trust stops working properly afterwards, add it under Exceptions on the same page."));
            else if (mode == 3) list.Add(new Protection("Edge", "ok", "Tracking prevention is set to Strict, the strongest setting.", ""));
            else if (mode == 1) list.Add(new Protection("Edge", "warn", "Tracking prevention is set to Basic, which lets most trackers through.", "Open Edge and type edge://settings/privacy in the address bar, then press Enter. Under Tracking prevention, make sure the switch is on and choose Strict. If a website you trust stops working properly afterwards, add it under Exceptions on the same page."));
            else list.Add(new Protection("Edge", "info", "Tracking prevention is on at the standard level (Balanced). Strict blocks more.", "Open Edge and type edge://settings/privacy in the address bar, then press Enter. Under Tracking prevention, make sure the switch is on and choose Strict. If a website you trust stops working properly afterwards, add it under Exceptions on the same page."));
        }

        // Brave blocks trackers and adverts by itself.
        if (Directory.Exists(Path.Combine(Local, Chromium[2].root)))
            list.Add(new Protection("Brave", "ok", "Brave blocks trackers and adverts by itself (Shields), unless you have turned Shields off for a site.", ""));

        // Firefox writes only the settings that have been changed, so the
        // strictest level shows up as an explicit line in prefs.js; when that
        // line is absent the browser is on its standard level.
        var ffDir = Path.Combine(Roaming, @"Mozilla\Firefox\Profiles");
        // A Profiles folder with no subfolders adds no Firefox entry.
        if (Directory.Exists(ffDir) && Directory.GetDirectories(ffDir).Length > 0)
        {
            bool strict = false;
            try
            {
                // One strict profile is enough to report strict for Firefox as a whole. The match
                // is on exact text, including the single space after the comma.
                foreach (var p in Directory.GetDirectories(ffDir))
                {
                    var f = Path.Combine(p, "prefs.js");
                    if (File.Exists(f))
                        using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var r = new StreamReader(s))
                            if (r.ReadToEnd().Contains("\"browser.contentblocking.category\", \"strict\"")) strict = true;
                }
            }
            catch { }
            // If reading fails partway, strict keeps whatever the profiles read before the failure
            // showed. Nothing readable means the standard level is reported.
            list.Add(strict
                ? new Protection("Firefox", "ok", "Enhanced Tracking Protection is set to Strict, the strongest setting.", "")
                : new Protection("Firefox", "info", "Enhanced Tracking Protection is on at the standard level. Strict blocks more.", "Open Firefox and type about:preferences#privacy in the address bar, then press Enter. Under Enhanced Tracking Protection choose Strict."));
        }
        return list;
    }

    /// <summary>
    /// Reads the Default profile's Preferences, or else the first "Profile *" folder that has one.
    /// Any error, or no such file, gives null.
    /// </summary>
    private static JsonElement? Prefs(string root)
    {
        try
        {
            var dir = Path.Combine(Local, root);
            var f = Path.Combine(dir, "Default", "Preferences");
            // FirstOrDefault(File.Exists) yields null when no profile folder has a Preferences
            // file.
            if (!File.Exists(f)) f = Directory.GetDirectories(dir, "Profile *").Select(d => Path.Combine(d, "Preferences")).FirstOrDefault(File.Exists);
            if (f == null) return null;
            // Opened with full sharing, so the file can be read while the browser has it open.
            using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Clone gives an element that does not depend on the parsed document.
            return JsonDocument.Parse(s).RootElement.Clone();
        }
        catch { return null; }
    }

    // Walks a path into the settings file and reads it as a number.
    private static int? Num(JsonElement? e, params string[] path)
    {
        if (e == null) return null;
        var v = e.Value;
        // Each key must step into an object. For example, ("profile", "cookie_controls_mode") on
        // {"profile":{"cookie_controls_mode":1}} gives 1, while a missing key or a non-object on
        // the way gives null.
        foreach (var k in path)
            if (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty(k, out v)) return null;
        // Booleans map to 1 and 0, so a switch stored as true or false compares like a number.
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.GetInt32(),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null
        };
    }

    // ---------- stopping pages asking to send notifications ----------

    /// <summary>The profile folder a Chromium cookie file belongs to.</summary>
    internal static string ProfileDir(BrowserProfile p)
    {
        var dir = Path.GetDirectoryName(p.File)!;
        // For …\Profile 1\Network\Cookies this returns …\Profile 1, and for …\Default\Cookies it
        // returns …\Default.
        return Path.GetFileName(dir) == "Network" ? Path.GetDirectoryName(dir)! : dir;
    }

    /// <summary>
    /// The websites a profile has allowed to send notifications, read from the
    /// browser's own settings file.
    /// </summary>
    public static List<string> ReadNotify(string prefFile)
    {
        var sites = new List<string>();
        try
        {
            // Full sharing lets the file be read while the browser is running.
            using var stream = new FileStream(prefFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            // Walks profile, content_settings, exceptions, notifications in turn. A missing or
            // non-object step returns the empty list.
            foreach (var k in new[] { "profile", "content_settings", "exceptions", "notifications" })
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(k, out root)) return sites;
            if (root.ValueKind != JsonValueKind.Object) return sites;
            foreach (var site in root.EnumerateObject())
            {
                if (site.Value.ValueKind != JsonValueKind.Object) continue;
                // Only entries whose setting is the number 1 are returned. Entries with another
                // value, such as 2, or with no setting, are skipped.
                if (site.Value.TryGetProperty("setting", out var state) && state.ValueKind == JsonValueKind.Number && state.GetInt32() == 1)
                    sites.Add(site.Name);
            }
        }
        catch { /* an unreadable profile simply contributes no sites */ }
        return sites;
    }

    /// <summary>A permission key as the person sees it, for instance <c>a.example</c>.</summary>
    public static string SiteName(string key)
    {
        var host = key.Split(',')[0];
        foreach (var s in new[] { "https://", "http://" }) if (host.StartsWith(s)) host = host[s.Length..];
        foreach (var s in new[] { ":443", ":80" }) if (host.EndsWith(s)) host = host[..^s.Length];
        return host.StartsWith("[*.]") ? host[4..] : host;
    }

    /// <summary>Every website across every Chromium profile that may send notifications.</summary>
    public static List<SiteNotify> NotifySites()
    {
        var all = new List<SiteNotify>();
        // Only Chromium profiles are read, since ProfileDir and the Preferences layout used here
        // are Chromium's.
        foreach (var p in Profiles().Where(p => p.Browser != "Firefox"))
        {
            var file = Path.Combine(ProfileDir(p), "Preferences");
            foreach (var key in ReadNotify(file)) all.Add(new SiteNotify(p, file, key, SiteName(key)));
        }
        // Sorted by display name, so the same site from several profiles appears together.
        return all.OrderBy(s => s.Site).ToList();
    }

    /// <summary>
    /// A SHA-256 fingerprint of the settings file with one notification entry
    /// left out, serialised with unescaped non-ASCII and HTML-sensitive characters.
    /// </summary>
    public static string NotifyFingerprint(string prefFile, string skipKey)
    {
        // A missing path leaves the tree whole, and then the hash covers the complete file.
        var doc = JsonNode.Parse(File.ReadAllText(prefFile))!;
        (doc["profile"]?["content_settings"]?["exceptions"]?["notifications"] as JsonObject)?.Remove(skipKey);
        // Uses the same encoder RemoveNotify writes with. Removing one key here therefore
        // serialises the document the same way RemoveNotify would after removing that key.
        var json = doc.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // Uppercase hex of the SHA-256 of the UTF-8 bytes: 64 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Removes notification sites while the browser is closed, after keeping a
    /// safety copy of the settings file. Returns an error message, or "" on success.
    /// </summary>
    public static string RemoveNotify(string prefFile, string lockFile, IEnumerable<string> keys)
    {
        // The file checked for sole access is the profile's cookie file, not the settings file. If
        // it is held open, nothing is copied or changed.
        if (!CanOpen(lockFile, FileAccess.ReadWrite, FileShare.None)) return "the browser is open";
        var backup = prefFile + ".caredesk-backup";
        var working = prefFile + ".caredesk-new";
        // The backup is made before any change, and failing to make it stops everything.
        try { File.Copy(prefFile, backup, true); }
        catch (Exception ex) { return "a safety copy could not be made (" + ex.Message + ")"; }
        try
        {
            // Everything other than the removed entries is written back as it came.
            var doc = JsonNode.Parse(File.ReadAllText(prefFile))!;
            // A missing notifications object throws, which restores the backup and reports the
            // message.
            var nodes = doc["profile"]?["content_settings"]?["exceptions"]?["notifications"] as JsonObject
                ?? throw new IOException("the notification list was not found");
            int removed = 0;
            // Keys that are not present are ignored. A repeated key counts once, since its second
            // Remove returns false.
            foreach (var key in keys)
                if (nodes.Remove(key)) removed++;
            // If none of the keys were present, that is reported as a failure, so the file is
            // rewritten only when something was removed.
            if (removed == 0) throw new IOException("that website was no longer in the list");
            var json = doc.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // Re-parses the output and throws if it is not valid JSON, before anything touches
            // disk.
            using (JsonDocument.Parse(json)) { }
            // Written without a byte-order mark to a side file, then moved over the original, so a
            // failed write leaves the original in place.
            File.WriteAllText(working, json, new UTF8Encoding(false));
            File.Move(working, prefFile, true);
        }
        catch (Exception ex)
        {
            // Removes any leftover side file first, ignoring errors. Then it restores the backup
            // and deletes it, or, if that fails, names the backup's path.
            try { File.Delete(working); } catch { }
            try { File.Copy(backup, prefFile, true); File.Delete(backup); return ex.Message + "; the settings file was put back as it was"; }
            catch { return ex.Message + "; the safety copy is at " + backup; }
        }
        try { File.Delete(backup); } catch { }
        return "";
    }

    /// <summary>
    /// Exercises ReadNotify, SiteName and RemoveNotify on a throwaway Preferences file. It uses the
    /// Cookies file SelfTest already made as the lock file, and expect throws on the first failed
    /// check.
    /// </summary>
    private static void NotifySelfTest(string dir, Action<bool, string> expect)
    {
        var pref = Path.Combine(dir, "Preferences");
        // This file must already exist, because the FileStream below opens it with FileMode.Open.
        var lockFile = Path.Combine(dir, "Cookies");

        // Written with the escaping Chrome uses.
        File.WriteAllText(pref,
            "{\"big\":13439167581996817,\"name\":\"Caf\\u00e9 <b>\"," +
            "\"profile\":{\"content_settings\":{\"exceptions\":{\"notifications\":{" +
            "\"https://bad-popups.example:443,*\":{\"last_modified\":\"13400000000000000\",\"setting\":1}," +
            "\"https://www.youtube.com:443,*\":{\"setting\":1}," +
            "\"https://blocked.example:443,*\":{\"setting\":2}}," +
            "\"geolocation\":{\"https://maps.example:443,*\":{\"setting\":1}}}},\"name\":\"Person 1\"}}");

        // Two notification entries have setting 1 and one has 2, and the geolocation entry lies
        // outside notifications. So two sites are expected, the first in file order being
        // bad-popups.
        var sites = ReadNotify(pref);
        expect(sites.Count == 2 && SiteName(sites[0]) == "bad-popups.example", "expected 2 websites allowed to notify, found " + sites.Count);

        // Removal has to refuse a browser that may still write this file.
        using (new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            expect(RemoveNotify(pref, lockFile, new[] { sites[0] }) != "", "a notification permission was changed while the browser was open");
        // The text must match exactly, showing that the refused removal neither rewrote nor
        // restored the file.
        expect(File.ReadAllText(pref) ==
            "{\"big\":13439167581996817,\"name\":\"Caf\\u00e9 <b>\"," +
            "\"profile\":{\"content_settings\":{\"exceptions\":{\"notifications\":{" +
            "\"https://bad-popups.example:443,*\":{\"last_modified\":\"13400000000000000\",\"setting\":1}," +
            "\"https://www.youtube.com:443,*\":{\"setting\":1}," +
            "\"https://blocked.example:443,*\":{\"setting\":2}}," +
            "\"geolocation\":{\"https://maps.example:443,*\":{\"setting\":1}}}},\"name\":\"Person 1\"}}",
            "the settings file changed although the browser was open");

        // The cookie file is free again, so this removal should go through.
        var err = RemoveNotify(pref, lockFile, new[] { sites[0] });
        expect(err == "", "removing a notification permission failed: " + err);

        sites = ReadNotify(pref);
        expect(sites.Count == 1 && SiteName(sites[0]) == "www.youtube.com", "the wrong notification permission was removed");

        using var doc = JsonDocument.Parse(File.ReadAllText(pref));
        var root = doc.RootElement;
        expect(root.GetProperty("big").GetInt64() == 13439167581996817L && root.GetProperty("name").GetString() == "Café <b>" &&
               root.GetProperty("profile").GetProperty("name").GetString() == "Person 1", "other settings were altered");
        // The blocked notification entry and the geolocation entry must both survive.
        var after = root.GetProperty("profile").GetProperty("content_settings").GetProperty("exceptions");
        expect(after.GetProperty("notifications").TryGetProperty("https://blocked.example:443,*", out _) &&
               after.GetProperty("geolocation").TryGetProperty("https://maps.example:443,*", out _), "another website permission was removed");
        // Neither the backup nor the side file may remain after a successful removal.
        expect(!File.Exists(pref + ".caredesk-backup") && !File.Exists(pref + ".caredesk-new"), "a working copy of the settings file was left behind");
    }

    /// <summary>
    /// Builds a disposable cookie file and checks that only tracking cookies go,
    /// and that a file which is open is never touched.
    /// </summary>
    public static void SelfTest()
    {
        // The first failed check throws with its message, so the cleanup at the end does not run
        // and the test folder stays.
        void Expect(bool ok, string what) { if (!ok) throw new Exception("tracker test: " + what); }
        var dir = Path.Combine(Local, @"CareDesk\SelfTest");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "Cookies");
        // Clears leftovers from an earlier run. The folder was just created, and File.Delete
        // passes over files that are not there.
        foreach (var f in new[] { file, file + "-journal", file + ".caredesk-backup" }) File.Delete(f);
        // The using block closes the database before Scan and Remove open it.
        using (var db = new Sqlite(file, true, true))
        {
            db.Exec("CREATE TABLE cookies(host_key TEXT NOT NULL, name TEXT NOT NULL, value TEXT NOT NULL)");
            // Four of the nine rows are tracking cookies: two hosts listed directly, one matched
            // only through its parent domain, and one through an analytics cookie name. The rest,
            // including sign-in cookies on large sites' other domains, match nothing.
            db.Exec("INSERT INTO cookies VALUES ('.doubleclick.net','IDE','x'),('www.example.com','_ga','x'),('.criteo.com','uid','x')," +
                    "('.sub.adnxs.com','uuid2','x'),('.example.com','session','x'),('accounts.google.com','SID','x')," +
                    "('.github.com','logged_in','x'),('.facebook.com','c_user','x'),('www.bbc.co.uk','ckns_policy','x')");
        }
        // Uses the same table and column names that Profiles gives Chromium files.
        var p = new BrowserProfile("Test", "Default", file, "cookies", "host_key");
        var scan = Scan(p);
        Expect(scan.Error == "" && !scan.InUse, "the test cookie file could not be read (" + scan.Error + ")");
        Expect(scan.Total == 9 && scan.Trackers == 4, $"expected 9 cookies with 4 trackers, found {scan.Total} with {scan.Trackers}");

        // A file held open for writing must be left completely alone.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // With the file held under FileShare.None, Scan's probe fails and reports InUse, and
            // Remove refuses before making any copy.
            Expect(Scan(p).InUse, "a cookie file that is in use was not reported as in use");
            Expect(Remove(p).error != "", "removal was attempted on a cookie file that is in use");
        }

        var (removed, error) = Remove(p);
        Expect(error == "" && removed == 4, $"expected 4 removed, got {removed} {error}");
        scan = Scan(p);
        // Five of the nine rows remain, and a fresh scan finds no tracking cookies.
        Expect(scan.Total == 5 && scan.Trackers == 0, $"expected the 5 ordinary cookies to be left, found {scan.Total} with {scan.Trackers} trackers");
        var left = new List<string>();
        // Reads the surviving hosts directly to confirm the sign-in cookies stayed.
        using (var db = new Sqlite(file, false, false)) db.Query("SELECT host_key FROM cookies", (t, _) => left.Add(t(0)));
        Expect(left.Contains("accounts.google.com") && left.Contains(".facebook.com") && left.Contains(".github.com"),
            "a sign-in cookie was removed");
        Expect(!File.Exists(file + ".caredesk-backup"), "the safety copy was left behind");
        // Runs in the same folder while the Cookies file still exists, since NotifySelfTest opens
        // it as its lock file.
        NotifySelfTest(dir, Expect);
        // A failure to remove the test folder is ignored.
        try { Directory.Delete(dir, true); } catch { }
    }
}
