using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace CareDesk;

/// <summary>
/// The Clean-up page's commands and the restore point. Both clean-scan and clean-run read the one
/// table of areas below, so what the scan measures is exactly what the clean-up deletes.
/// </summary>
public partial class Engine
{
    /// <summary>
    /// One area the clean-up can empty: what people see, whether it is ticked for them, whether it
    /// needs administrator rights, the folders with the files to take from each, and how old a file
    /// must be before it goes.
    /// </summary>
    sealed record Area(string Id, string Title, string Desc, string Group, bool Def, bool Admin,
        Func<IEnumerable<(string Dir, string Pattern, bool Deep)>> Places, int MinDays = 0);

    static string AppDataLocal => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string WindowsDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    static (string, string, bool)[] Whole(params string[] dirs) => dirs.Select(d => (d, "*", true)).ToArray();

    static readonly Area[] Areas =
    {
        new("usertemp", "Your temporary files", "Files that programs left in your temporary folder more than a day ago.",
            "clean", true, false, () => Whole(Path.GetTempPath()), 1),
        new("wintemp", "Windows' temporary files", "Files that Windows and installers left in Windows' own temporary folder more than a day ago.",
            "clean", true, true, () => Whole(Path.Combine(WindowsDir, "Temp")), 1),
        new("wer", "Windows error reports", "Reports Windows kept about programs that stopped working. They are only needed to send a problem to Microsoft.",
            "clean", true, true, () => Whole(new[] { "ReportArchive", "ReportQueue", "Temp" }.Select(s => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\WER", s)).ToArray())),
        new("thumbs", "Thumbnail cache", "The small pictures Explorer keeps of your photos and documents. Windows makes them again as you browse.",
            "clean", true, false, () => new[] { (Path.Combine(AppDataLocal, @"Microsoft\Windows\Explorer"), "thumbcache_*.db", false) }),
        // The Recycle Bin has no folder of its own here: Windows measures and empties it (see Bin).
        new("recycle", "Recycle Bin", "Everything in the Recycle Bin on every drive. Once it is emptied, these files cannot be brought back.",
            "clean", false, false, Array.Empty<(string, string, bool)>),
        new("wudl", "Downloaded Windows Update files", "Update files Windows has already downloaded. Windows downloads them again if it still needs them.",
            "clean", true, true, () => Whole(Path.Combine(WindowsDir, @"SoftwareDistribution\Download"))),
        new("delopt", "Delivery Optimization cache", "Update files Windows keeps to share with other PCs. Windows fetches them again if it needs them.",
            "clean", true, true, () => Whole(Path.Combine(WindowsDir, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"))),
        new("browser", "Browser caches", "Copies of pages and pictures that Chrome, Edge, Brave and Firefox keep to open websites faster. Websites load a little slower the first time afterwards, and files an open browser is using are left alone.",
            "clean", false, false, BrowserCaches),
        new("recent", "Recent items", "Explorer's list of recently opened files and the recent lists on taskbar and Start menu icons, including anything pinned to those lists. The files themselves are not touched.",
            "privacy", false, false, () =>
            {
                var recent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent");
                return new[] { (recent, "*.lnk", false), (Path.Combine(recent, "AutomaticDestinations"), "*", true), (Path.Combine(recent, "CustomDestinations"), "*", true) };
            }),
    };

    // Chromium keeps three caches in each profile folder; Firefox keeps its cache apart from the
    // profile, under the local app data folder with the same profile name.
    static IEnumerable<(string, string, bool)> BrowserCaches()
    {
        foreach (var p in Privacy.Profiles().Where(p => p.Browser != "Firefox"))
            foreach (var c in new[] { "Cache", "Code Cache", "GPUCache" })
                yield return (Path.Combine(Privacy.ProfileDir(p), c), "*", true);
        var ff = Path.Combine(AppDataLocal, @"Mozilla\Firefox\Profiles");
        if (Directory.Exists(ff))
            foreach (var p in Directory.GetDirectories(ff)) yield return (Path.Combine(p, "cache2"), "*", true);
    }

    /// <summary>
    /// The files an area would delete, each with the folder it was found under. Links and junctions
    /// are neither listed nor entered, so nothing outside the area is ever reached.
    /// </summary>
    static IEnumerable<(string Root, FileInfo File)> Found(Area a)
    {
        var cutoff = DateTime.UtcNow.AddDays(-a.MinDays);
        foreach (var (dir, pattern, deep) in a.Places())
        {
            if (!Directory.Exists(dir)) continue;
            List<FileInfo> files;
            // A file copied or unpacked into Temp keeps its source's write time but is created anew, so
            // its age counts from the later of the two: a setup's files unpacked a minute ago stay.
            try { files = new DirectoryInfo(dir).EnumerateFiles(pattern, Inside(deep)).Where(f => a.MinDays == 0
                || (f.CreationTimeUtc > f.LastWriteTimeUtc ? f.CreationTimeUtc : f.LastWriteTimeUtc) < cutoff).ToList(); }
            catch { continue; }
            foreach (var f in files) yield return (dir, f);
        }
    }

    /// <summary>
    /// How CareDesk walks a folder: links and junctions (reparse points) are neither listed nor
    /// entered, and folders it may not read are passed over. Hidden and system files, which .NET
    /// skips by default, are listed.
    /// </summary>
    static EnumerationOptions Inside(bool deep) =>
        new() { RecurseSubdirectories = deep, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };

    // SHQUERYRBINFO as a 64-bit process lays it out, which is how CareDesk runs on 64-bit Windows;
    // a 32-bit process packs it with no gap after Size.
    [StructLayout(LayoutKind.Sequential)]
    struct RecycleInfo { public int Size; public long Bytes; public long Items; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string? root, ref RecycleInfo info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHEmptyRecycleBin(IntPtr window, string? root, int flags);

    /// <summary>The size and number of items in the Recycle Bin across every drive, or nothing when Windows cannot say.</summary>
    static (long Bytes, int Items) Bin()
    {
        var info = new RecycleInfo { Size = Marshal.SizeOf<RecycleInfo>() };
        return SHQueryRecycleBin(null, ref info) == 0 ? (info.Bytes, (int)info.Items) : (0, 0);
    }

    /// <summary>Every area with what deleting it would free. A locked area is not measured, as it could not be emptied either.</summary>
    static object CleanScan() => Areas.Select(a =>
    {
        bool locked = a.Admin && !IsAdmin;
        long bytes = 0;
        int files = 0;
        if (a.Id == "recycle") (bytes, files) = Bin();
        else if (!locked)
            foreach (var (_, f) in Found(a)) { bytes += f.Length; files++; }
        return new { id = a.Id, title = a.Title, desc = a.Desc, group = a.Group, bytes, files, def = a.Def, locked };
    }).ToList();

    /// <summary>
    /// Empties the areas named (ids joined by commas) in the order given, leaving files that are in
    /// use or protected. An unknown id is passed over. An area that needs administrator rights is
    /// left untouched without them and answers "nothing", as its scan row shows no files.
    /// </summary>
    static object CleanRun(string ids)
    {
        var results = new List<object>();
        foreach (var id in ids.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var a = Areas.FirstOrDefault(x => x.Id == id);
            if (a == null) continue;
            long freed = 0;
            int skipped = 0, found = 0;
            if (a.Id == "recycle")
            {
                var (bytes, items) = Bin();
                found = items;
                if (items > 0)
                {
                    // 7 is no confirmation, no progress window and no sound.
                    SHEmptyRecycleBin(IntPtr.Zero, null, 7);
                    var left = Bin();
                    freed = Math.Max(0, bytes - left.Bytes);
                    skipped = left.Items;
                }
            }
            else if (!(a.Admin && !IsAdmin))
            {
                var folders = new HashSet<(string Root, string Dir)>();
                foreach (var (root, f) in Found(a))
                {
                    found++;
                    try { long n = f.Length; f.Delete(); freed += n; folders.Add((root, f.DirectoryName!)); }
                    catch { skipped++; }
                }
                // Sub-folders this emptied go too, deepest first, climbing towards the area's own
                // folder but never removing it. Directory.Delete refuses a folder that still holds
                // anything, which ends the climb.
                foreach (var (root, dir) in folders.OrderByDescending(x => x.Dir.Length))
                    for (var d = dir; d.Length > Path.TrimEndingDirectorySeparator(root).Length; d = Path.GetDirectoryName(d)!)
                        try { Directory.Delete(d); } catch { break; }
            }
            results.Add(new { id, title = a.Title, freed, skipped, status = found == 0 ? "nothing" : "done" });
        }
        return results;
    }

    /// <summary>
    /// Creates a system restore point with MainWindow.RestoreArgs, whose exit code is 0 when one
    /// was made, 2 when it was made with a warning or Windows skipped it, and 1 when it failed.
    /// </summary>
    static object Restore()
    {
        try
        {
            var (code, output) = Exec(new ProcessStartInfo("powershell.exe", MainWindow.RestoreArgs));
            return new { ok = code is 0 or 2, message = output.Trim() };
        }
        catch (Exception e)
        {
            return new { ok = false, message = "Windows PowerShell could not be started to create a restore point: " + e.Message };
        }
    }
}
