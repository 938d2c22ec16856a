/*
 * Exercises the settings-backed pieces: licence keys and the trial count, Store under another
 * handle's lock, the update rules and the log's tail.
 */
using Xunit;

namespace CareDesk.Tests;

public class LocalDataTests
{
    [Fact]
    public void LicenceRefusesMadeUpAndMalformedKeysAndTheTrialRunsFourteenDays()
    {
        Setup.NewHome();
        Assert.False(Licence.IsValid("ABCD-EFGH-JKMN-PQRS-TVWX-YZ01"));
        Assert.False(Licence.Activate("ABCD-EFGH-JKMN-PQRS-TVWX-YZ01"));
        Assert.False(Licence.IsValid("ABCD-EFGH-JKMN-PQRS-TVWX"));
        Assert.False(Licence.IsValid("ILOU-EFGH-JKMN-PQRS-TVWX-YZ01"));
        Assert.Equal("", Licence.SavedKey);
        Assert.False(Licence.IsLicensed);

        // With nothing saved under "trialStart", the trial reports its full fourteen days.
        Assert.Equal(14, Licence.TrialDaysLeft);
        Assert.Equal("Free trial: 14 day(s) left.", Licence.StatusText);
        try
        {
            // TestState is static, so the finally block clears it and later tests see the real
            // state again.
            Licence.TestState = "expired";
            Assert.Equal(0, Licence.TrialDaysLeft);
            Assert.Equal("The free trial has ended.", Licence.StatusText);
        }
        finally { Licence.TestState = null; }
    }

    [Fact]
    public void ATrialStartThatDoesNotReadOrLiesAheadCountsAsEnded()
    {
        Setup.NewHome();
        Store.Set("trialStart", "not a date");
        Assert.Equal(0, Licence.TrialDaysLeft);
        // A start date in the future counts as an ended trial, like one that does not parse.
        Store.Set("trialStart", DateTime.Now.AddDays(3).ToString("o"));
        Assert.Equal(0, Licence.TrialDaysLeft);
        // Three days and five hours gone leaves about 10.8 of 14 days, which is reported as 11.
        Store.Set("trialStart", DateTime.Now.AddDays(-3).AddHours(-5).ToString("o"));
        Assert.Equal(11, Licence.TrialDaysLeft);
    }

    // The window, the weekly check and the tray are separate processes over one settings file: a
    // save that meets another's lock waits for it, and one that still meets it fails, and neither
    // loses what was saved before.
    [Fact]
    public async Task ASaveThatMeetsALockKeepsEveryEarlierSetting()
    {
        Setup.NewHome();
        Store.Set("textSize", "1.25");
        var file = Path.Combine(Store.Folder, "settings.json");
        Task saving;
        // FileShare.None makes Store's reads fail while this handle is open. The 300 ms sleep is
        // well inside Load's roughly one second of retries, so the Set waits and then succeeds.
        using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            saving = Task.Run(() => Store.Set("scheme", "Forest"));
            Thread.Sleep(300);
        }
        await saving;
        Assert.Equal(("1.25", "Forest"), (Store.Get("textSize"), Store.Get("scheme")));

        using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // This lock outlasts the retries, so Set throws before writing, and Get falls back.
            Assert.Throws<IOException>(() => Store.Set("scheme", "Ocean"));
            Assert.Equal("none", Store.Get("textSize", "none"));
        }
        // Neither save lost the other, or "textSize" saved first.
        Assert.Equal(("1.25", "Forest"), (Store.Get("textSize"), Store.Get("scheme")));
    }

    [Fact]
    public void UpdateRulesSortSecurityAutomaticAndIgnoredIds()
    {
        Setup.NewHome();
        Assert.True(UpdateRules.IsAuto("Mozilla.Firefox.en-GB"));
        Assert.True(UpdateRules.IsAuto("Microsoft.DotNet.DesktopRuntime.8"));
        Assert.True(UpdateRules.IsAuto("Microsoft.EdgeWebView2Runtime"));
        // A rule matches only the exact id or the id followed by a dot, so "Microsoft.Edge" does
        // not cover "Microsoft.EdgeDriver".
        Assert.False(UpdateRules.IsAuto("Microsoft.EdgeDriver"));
        Assert.False(UpdateRules.IsAuto("Adobe.Acrobat.Reader.64-bit"));
        Assert.True(UpdateRules.IsSecurity("Adobe.Acrobat.Reader.64-bit"));
        Assert.False(UpdateRules.IsSecurity("Spotify.Spotify"));

        UpdateRules.SetIgnored("Google.Chrome", true);
        UpdateRules.SetIgnored("Spotify.Spotify", true);
        Assert.Contains("google.chrome", UpdateRules.Ignored);
        // Ignored ignores case, so this removes the "Google.Chrome" saved above.
        UpdateRules.SetIgnored("GOOGLE.CHROME", false);
        Assert.Equal(new[] { "Spotify.Spotify" }, UpdateRules.Ignored);
    }

    [Fact]
    public void LogTailGivesTheNewestEntriesFirst()
    {
        Setup.NewHome();
        Log.Write("first");
        Log.Write("second\nwith a second line");
        Log.Write("third");
        var rows = Log.Tail(2);
        // Tail puts the newest entry first and turns a line break into a space; column 0 holds a
        // time that parses as a date.
        Assert.Equal(new[] { "third", "second with a second line" }, rows.Select(r => r[1]));
        Assert.True(DateTime.TryParse(rows[0][0], out _));
    }
}
