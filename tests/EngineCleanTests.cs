using Xunit;

namespace CareDesk.Tests;

public class EngineCleanTests
{
    // Writes a file, making its folders, and dates it the given number of days back.
    static void Put(string path, string text, int daysOld = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
    }

    [Fact]
    public async Task CleanRunDeletesOnlyOldTemporaryFilesInsideTheArea()
    {
        var top = Directory.CreateTempSubdirectory("caredesk-clean-").FullName;
        string area = Path.Combine(top, "temp"), outside = Path.Combine(top, "elsewhere");
        Put(Path.Combine(area, "old.tmp"), new string('x', 1000), 2);
        Put(Path.Combine(area, "setup", "old.log"), new string('x', 500), 3);
        Put(Path.Combine(area, "new.tmp"), new string('x', 300));
        // Unpacked a moment ago from an old file: written two days back, created now, so it stays. On
        // Linux .NET cannot set a creation time and moves the write time instead, so here this is
        // only a new file; on Windows it is the unpacked file itself.
        Put(Path.Combine(area, "unpacked.tmp"), new string('x', 200), 2);
        File.SetCreationTime(Path.Combine(area, "unpacked.tmp"), DateTime.Now);
        Put(Path.Combine(outside, "keep.doc"), new string('x', 700), 5);
        // A link out of the area must not be followed.
        Directory.CreateSymbolicLink(Path.Combine(area, "link"), outside);
        var before = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", area);
        try
        {
            var r = (await new Engine().Run("clean-run", "usertemp")).EnumerateArray().Single();
            Assert.Equal(("usertemp", 1500.0, 0, "done"), (r.GetProperty("id").GetString(), r.GetProperty("freed").GetDouble(), r.GetProperty("skipped").GetInt32(), r.GetProperty("status").GetString()));
            Assert.False(File.Exists(Path.Combine(area, "old.tmp")) || Directory.Exists(Path.Combine(area, "setup")));
            Assert.True(File.Exists(Path.Combine(area, "new.tmp")) && File.Exists(Path.Combine(area, "unpacked.tmp")) && File.Exists(Path.Combine(outside, "keep.doc")));

            // An unknown id is passed over, and an area with nothing old left answers "nothing".
            r = (await new Engine().Run("clean-run", "nosuch,usertemp")).EnumerateArray().Single();
            Assert.Equal("nothing", r.GetProperty("status").GetString());
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", before); }
    }

    [Fact]
    public async Task LargeFilesListsTheBiggestFirstWithItsFolder()
    {
        var home = Setup.NewHome();
        foreach (var (path, size) in new[] { (@"Videos/holiday.mp4", 80L << 20), (@"Downloads/setup.exe", 60L << 20), (@"notes.txt", 1000L) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(home, path))!);
            using var f = File.Create(Path.Combine(home, path));
            f.SetLength(size);
        }
        var t = await new Engine().Table("large-files", "Largest files");
        Assert.Equal(2, t.Rows.Count);
        Assert.Equal(new[] { "holiday.mp4", "80 MB" }, t.Rows[0][..2]);
        Assert.Equal(Path.Combine(home, "Videos"), t.Rows[0][t.PathColumn]);
    }

    [Fact]
    public async Task ExtensionsAreNamedAsTheBrowserShowsThem()
    {
        var home = Setup.NewHome();
        var chrome = Path.Combine(home, "local", @"Google\Chrome\User Data", "Default");
        Put(Path.Combine(chrome, "Network", "Cookies"), "");
        var ext = Path.Combine(chrome, "Extensions", "ddkjiahejlhfcafbddmgiahcphecmpfh", "1.2_0");
        Put(Path.Combine(ext, "manifest.json"), "{\"name\":\"__MSG_extName__\",\"version\":\"1.2\",\"default_locale\":\"en\"}");
        Put(Path.Combine(ext, "_locales", "en", "messages.json"), "{\"extname\":{\"message\":\"uBlock Origin Lite\"}}");
        // A blocker installed only in Firefox is not in the table: its one caller offers Chrome and Edge rows only.
        var firefox = Path.Combine(home, "roaming", @"Mozilla\Firefox\Profiles", "a1.default-release");
        Put(Path.Combine(firefox, "cookies.sqlite"), "");
        File.WriteAllText(Path.Combine(firefox, "extensions.json"), "{\"addons\":[{\"id\":\"jid1@eff.org\",\"type\":\"extension\",\"location\":\"app-profile\",\"version\":\"2025.1\",\"defaultLocale\":{\"name\":\"Privacy Badger\"}}]}");

        var t = await new Engine().Table("extensions", "Browser extensions");
        Assert.Equal(new[] { "Chrome|Default|uBlock Origin Lite|1.2" }, t.Rows.Select(r => string.Join("|", r)));
    }

    [Fact]
    public void SizeTextCountsIn1024s()
    {
        Assert.Equal(new[] { "0 bytes", "1023 bytes", "512 KB", "1 MB", "1.5 GB" },
            new double[] { 0, 1023, 512 << 10, 1 << 20, 1.5 * (1 << 30) }.Select(Engine.SizeText));
    }
}
