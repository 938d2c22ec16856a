/*
 * Checks Privacy against small fake browser trees built under a fresh home from Setup.NewHome, so
 * no test sees another's files. Each test writes profile folders, cookie files and settings files
 * under the local and roaming app data folders. It then checks what Profiles, NotifySites and
 * Protections report.
 */
using Xunit;

namespace CareDesk.Tests;

public class PrivacyTests
{
    [Fact]
    public void SelfTestRemovesOnlyTrackersAndOnlyTheChosenNotification()
    {
        Setup.NewHome();
        // The test passes as long as SelfTest throws nothing.
        Privacy.SelfTest();
    }

    /// <summary>
    /// Read on every use, so these follow the XDG folders that the last NewHome call set.
    /// </summary>
    static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    // Privacy names its folders the Windows way; on Linux a backslash is part of one folder's name,
    // so the same names build the same tree here.
    static string Make(string root, params string[] parts) => Directory.CreateDirectory(Path.Combine(new[] { root }.Concat(parts).ToArray())).FullName;

    [Fact]
    public void ProfilesAndNotificationSitesAreFoundInEachBrowser()
    {
        Setup.NewHome();
        var chrome = Make(Local, @"Google\Chrome\User Data", "Default");
        File.WriteAllText(Path.Combine(Make(chrome, "Network"), "Cookies"), "");
        // Only the entry with setting 1 is expected back from NotifySites below. The entry with
        // setting 2 is left out.
        File.WriteAllText(Path.Combine(chrome, "Preferences"),
            "{\"profile\":{\"content_settings\":{\"exceptions\":{\"notifications\":{\"https://news.example:443,*\":{\"setting\":1},\"https://blocked.example:443,*\":{\"setting\":2}}}}}}");
        var edge = Make(Local, @"Microsoft\Edge\User Data", "Profile 1");
        File.WriteAllText(Path.Combine(edge, "Cookies"), "");
        // Not a profile: Chromium keeps its own data beside the profiles.
        File.WriteAllText(Path.Combine(Make(Local, @"Google\Chrome\User Data", "System Profile"), "Cookies"), "");
        File.WriteAllText(Path.Combine(Make(Roaming, @"Mozilla\Firefox\Profiles", "abc.default-release"), "cookies.sqlite"), "");

        var found = Privacy.Profiles();
        // The expected order is Chrome, Edge, Firefox, and System Profile is absent. The table is
        // "cookies" for both Chromium browsers and "moz_cookies" for Firefox.
        Assert.Equal(new[] { "Chrome/Default/cookies", "Edge/Profile 1/cookies", "Firefox/abc.default-release/moz_cookies" },
            found.Select(p => $"{p.Browser}/{p.Profile}/{p.Table}"));
        // Chrome's file is found under Network, while Edge's Cookies sits at the profile root and
        // is still found.
        Assert.EndsWith(Path.Combine("Default", "Network", "Cookies"), found[0].File);

        var sites = Privacy.NotifySites();
        var site = Assert.Single(sites);
        Assert.Equal("news.example", site.Site);
        Assert.Equal(Path.Combine(chrome, "Preferences"), site.PrefFile);
    }

    [Fact]
    public void ProtectionVerdictsFollowEachBrowsersSettings()
    {
        Setup.NewHome();
        File.WriteAllText(Path.Combine(Make(Local, @"Google\Chrome\User Data", "Default"), "Preferences"), "{\"profile\":{\"cookie_controls_mode\":1}}");
        File.WriteAllText(Path.Combine(Make(Local, @"Microsoft\Edge\User Data", "Default"), "Preferences"),
            "{\"enhanced_tracking_prevention\":{\"enabled\":true,\"user_pref\":1}}");
        var ff = Make(Roaming, @"Mozilla\Firefox\Profiles", "abc.default-release");
        File.WriteAllText(Path.Combine(ff, "prefs.js"), "user_pref(\"browser.contentblocking.category\", \"strict\");\n");

        var verdicts = Privacy.Protections().ToDictionary(p => p.Browser, p => p.Status);
        // Chrome with cookie_controls_mode 1 and Firefox on "strict" count as ok. Edge with
        // user_pref 1 counts only as warn.
        Assert.Equal(new Dictionary<string, string> { ["Chrome"] = "ok", ["Edge"] = "warn", ["Firefox"] = "ok" }, verdicts);

        // Edge switched off, and a Chrome settings file that does not read, are told apart from weak settings.
        File.WriteAllText(Path.Combine(Local, @"Microsoft\Edge\User Data", "Default", "Preferences"), "{\"enhanced_tracking_prevention\":{\"enabled\":false}}");
        File.WriteAllText(Path.Combine(Local, @"Google\Chrome\User Data", "Default", "Preferences"), "not json");
        File.Delete(Path.Combine(ff, "prefs.js"));
        verdicts = Privacy.Protections().ToDictionary(p => p.Browser, p => p.Status);
        // A Chrome file that is not JSON and a missing Firefox prefs.js both give info. Edge
        // switched off gives warn.
        Assert.Equal(new Dictionary<string, string> { ["Chrome"] = "info", ["Edge"] = "warn", ["Firefox"] = "info" }, verdicts);
    }
}
