using System.Text.Json;
using Xunit;

namespace CareDesk.Tests;

public class EngineAppsTests
{
    [Fact]
    public async Task LeftoversOffersTheProgramsOwnFoldersAndNeverAParent()
    {
        var home = Setup.NewHome();
        string local = Path.Combine(home, "local"), roaming = Path.Combine(home, "roaming");
        var install = Directory.CreateDirectory(Path.Combine(local, "Programs", "Acme Writer")).FullName;
        var settings = Directory.CreateDirectory(Path.Combine(roaming, "Acme Writer")).FullName;
        Directory.CreateDirectory(Path.Combine(local, "Acme"));
        File.WriteAllText(Path.Combine(install, "writer.exe"), "12345");
        File.WriteAllText(Path.Combine(settings, "settings.ini"), "abc");
        // A link inside the install folder must not add the folder it points to.
        Directory.CreateSymbolicLink(Path.Combine(install, "link"), settings);

        async Task<string[]> Found(string location) => (await new Engine().Run("leftovers", "Acme Writer 2.3.1 (x64)|" + location))
            .EnumerateArray().Select(e => e.GetProperty("path") + " " + e.GetProperty("bytes")).ToArray();
        Assert.Equal(new[] { install + " 5", settings + " 3" }, await Found(install));
        // An install location that is a whole app data folder is never offered.
        Assert.Equal(new[] { settings + " 3" }, await Found(local));
    }

    [Fact]
    public async Task UpdatesListReadsWingetsTableByItsColumns()
    {
        var (path, given) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("WINGET_ROWS"));
        var missing = await new Engine().Run("updates-list");
        Assert.False(missing.GetProperty("ok").GetBoolean());
        Assert.Contains("not installed", missing.GetProperty("error").GetString());

        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + path);
        async Task<IEnumerable<string>> Found(string rows)
        {
            Environment.SetEnvironmentVariable("WINGET_ROWS", rows);
            var found = await new Engine().Run("updates-list");
            Assert.True(found.GetProperty("ok").GetBoolean());
            return found.GetProperty("rows").EnumerateArray().Select(r => string.Join("|", r.EnumerateArray()));
        }
        try
        {
            // A Chinese letter takes two cells on screen, where winget pads its columns.
            Assert.Equal(new[] { "7-Zip 23.01 (x64)|7zip.7zip|23.01|24.08", "A program whose name i…|Acme.Long|1.0|2.0.1", "谷歌浏览器|Google.Chrome|130.0|131.0" },
                await Found("7-Zip 23.01 (x64)\t7zip.7zip\t23.01\t24.08\nA program whose name is far too long\tAcme.Long\t1.0\t2.0.1\n谷歌浏览器\tGoogle.Chrome\t130.0\t131.0"));
            // With short columns the closing "1 upgrades available." reaches past the new version's
            // start, but has no space before the id column.
            Assert.Equal(new[] { "A|A.B|1.0|2.0" }, await Found("A\tA.B\t1.0\t2.0"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Environment.SetEnvironmentVariable("WINGET_ROWS", given); }
    }
}
