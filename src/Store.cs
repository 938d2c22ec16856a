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

    /// <summary>The saved value, or the fallback when nothing is saved under that name.</summary>
    public static string Get(string key, string fallback = "")
    {
        lock (gate) return Load().TryGetValue(key, out var v) ? v : fallback;
    }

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

    // A missing or unreadable file counts as no settings at all.
    static Dictionary<string, string> Load()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }
}
