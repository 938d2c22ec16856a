using System.IO;
using System.Text.Json;

namespace CareDesk;

/// <summary>
/// CareDesk's own settings: one small file of names and values in %LocalAppData%\CareDesk. The file
/// is read on every Get, so a value saved by another CareDesk process (the weekly check, the tray
/// monitor) is seen straight away.
/// </summary>
public static class Store
{
    /// <summary>The folder that holds all of CareDesk's own files.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CareDesk");

    static string FilePath => Path.Combine(Folder, "settings.json");
    static readonly object gate = new();

    /// <summary>The saved value, or the fallback when nothing is saved under that name or the file stays locked.</summary>
    public static string Get(string key, string fallback = "")
    {
        lock (gate)
            try { return Load().TryGetValue(key, out var v) ? v : fallback; }
            catch (IOException) { return fallback; }
    }

    /// <summary>Saves one value beside the others. Throws when another process keeps the file locked, rather than write over settings it could not read.</summary>
    public static void Set(string key, string value)
    {
        lock (gate)
        {
            var all = Load();
            all[key] = value;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    // A missing file, or one that does not read as settings, counts as no settings at all. Another
    // CareDesk process may be writing the file just then (it is locked, or half written), so a read
    // of a file that exists is tried again for about a second; a file still locked after that throws.
    static Dictionary<string, string> Load()
    {
        for (int tries = 1; ; tries++)
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new(); }
            catch when (tries < 10 && File.Exists(FilePath)) { Thread.Sleep(100); }
            catch (Exception e) when (e is not IOException || !File.Exists(FilePath)) { return new(); }
    }
}
