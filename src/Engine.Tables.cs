using System.IO;
using System.Management;
using System.Text.Json;

namespace CareDesk;

/// <summary>The engine's tables: the largest files, the drives' details and the browsers' extensions.</summary>
public partial class Engine
{
    /// <summary>
    /// The 100 largest files of 50 MB or more under the user's folder, biggest first. Links,
    /// junctions and files only in the cloud (which are reparse points too) are left out, and so
    /// are folders CareDesk may not read.
    /// </summary>
    static object LargeFiles()
    {
        var top = new PriorityQueue<FileInfo, long>();
        foreach (var f in new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).EnumerateFiles("*", Inside(true)))
        {
            if (f.Length < 50L << 20) continue;
            // The queue hands back its smallest first, so dropping it past 100 keeps the 100 biggest.
            top.Enqueue(f, f.Length);
            if (top.Count > 100) top.Dequeue();
        }
        var rows = top.UnorderedItems.Select(x => x.Element).OrderByDescending(f => f.Length)
            .Select(f => new[] { f.Name, SizeText(f.Length), f.LastWriteTime.ToString("d MMM yyyy"), f.DirectoryName! }).ToList();
        return new
        {
            columns = new[] { "File", "Size", "Modified", "Folder" }, rows, pathColumn = 3,
            note = "Files of 50 MB or more in your user folder, biggest first. Double-click a row to see the file in its folder.",
        };
    }

    /// <summary>
    /// One row per physical drive from Windows' storage classes. Temperature, wear, power-on hours
    /// and read errors come from the drive's reliability counters, which Windows only gives with
    /// administrator rights; a dash is a figure the drive did not give.
    /// </summary>
    static object Smart()
    {
        var rows = new List<string[]>();
        bool missing = false;
        using var search = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk");
        foreach (ManagementObject d in search.Get())
        {
            ManagementBaseObject? c = null;
            try { c = d.GetRelated("MSFT_StorageReliabilityCounter").Cast<ManagementBaseObject>().FirstOrDefault(); } catch { }
            missing |= c == null;
            // A drive that does not report its temperature gives 0.
            string Figure(string name, string unit) =>
                c?[name] is { } v && !(name == "Temperature" && Convert.ToDouble(v) == 0) ? Convert.ToDouble(v).ToString("n0") + unit : "-";
            rows.Add(new[]
            {
                d["FriendlyName"]?.ToString() ?? "Drive",
                Convert.ToInt32(d["MediaType"] ?? 0) switch { 3 => "Hard disk", 4 => "SSD", 5 => "Storage-class memory", _ => "Not known" },
                SizeText(Convert.ToDouble(d["Size"] ?? 0)),
                Convert.ToInt32(d["HealthStatus"] ?? 5) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Not known" },
                Figure("Temperature", " °C"), Figure("Wear", "%"), Figure("PowerOnHours", ""), Figure("ReadErrorsTotal", ""),
            });
        }
        return new
        {
            columns = new[] { "Drive", "Type", "Size", "Health", "Temperature", "Wear", "Power-on hours", "Read errors" }, rows, pathColumn = -1,
            note = !missing ? "Wear is how much of the drive's rated life has been used." :
                IsAdmin ? "Some drives do not report their temperature, wear, power-on hours or read errors." :
                "Temperature, wear, power-on hours and read errors need full access: use Restart with full access at the top of the window.",
        };
    }

    /// <summary>
    /// One row per extension in each Chromium profile that Privacy.Profiles finds, with its name as
    /// the browser shows it in column 2.
    /// </summary>
    static object Extensions()
    {
        var rows = new List<string[]>();
        foreach (var p in Privacy.Profiles().Where(p => p.Browser != "Firefox"))
        {
            var root = Path.Combine(Privacy.ProfileDir(p), "Extensions");
            if (!Directory.Exists(root)) continue;
            // Each extension is Extensions\<id>\<version>; during an update two versions can sit side
            // by side, and the one written last is the one in use.
            foreach (var id in Directory.GetDirectories(root))
                try
                {
                    var version = Directory.GetDirectories(id).OrderByDescending(Directory.GetLastWriteTimeUtc)
                        .FirstOrDefault(v => File.Exists(Path.Combine(v, "manifest.json")));
                    if (version == null) continue;
                    using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(version, "manifest.json")), Lenient);
                    var m = doc.RootElement;
                    var name = JsonText(m, "name");
                    // A translated name reads "__MSG_key__", with the text under that key (in any
                    // case) in the default language's messages file.
                    if (name.StartsWith("__MSG_") && name.EndsWith("__"))
                    {
                        using var msgs = JsonDocument.Parse(File.ReadAllText(Path.Combine(version, "_locales", JsonText(m, "default_locale"), "messages.json")), Lenient);
                        var key = name[6..^2];
                        name = msgs.RootElement.EnumerateObject().Where(e => e.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                            .Select(e => JsonText(e.Value, "message")).FirstOrDefault() ?? key;
                    }
                    rows.Add(new[] { p.Browser, p.Profile, name, JsonText(m, "version") });
                }
                catch { /* an extension that cannot be read is left out */ }
        }
        return new { columns = new[] { "Browser", "Profile", "Extension", "Version" }, rows, note = "", pathColumn = -1 };
    }

    // Chromium allows comments and trailing commas in an extension's files.
    static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    // A string property, or "" when it is missing or not a string.
    static string JsonText(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
