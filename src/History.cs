using System.Globalization;
using System.IO;

namespace CareDesk;

/// <summary>One finished health check: its score, what it found and the free space at the time.</summary>
public record HistoryPoint(DateTime When, int Score, int Bad, int Warn, double FreeGb);

/// <summary>
/// The health score over time, one line per health check in %LocalAppData%\CareDesk\history.csv, so
/// the Health check page can show whether the PC is getting better or worse.
/// </summary>
public static class History
{
    static string FilePath => Path.Combine(Store.Folder, "history.csv");

    public static void Add(int score, int bad, int warn, double freeGb)
    {
        Directory.CreateDirectory(Store.Folder);
        // The invariant culture keeps the decimal point a point, whatever the PC's language.
        File.AppendAllText(FilePath, string.Join(",", DateTime.Now.ToString("o"), score, bad, warn,
            freeGb.ToString("0.##", CultureInfo.InvariantCulture)) + Environment.NewLine);
    }

    /// <summary>Every recorded check, oldest first. A line that does not read is left out.</summary>
    public static List<HistoryPoint> Load()
    {
        var list = new List<HistoryPoint>();
        if (!File.Exists(FilePath)) return list;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            var c = line.Split(',');
            if (c.Length == 5 && DateTime.TryParse(c[0], null, DateTimeStyles.RoundtripKind, out var when)
                && int.TryParse(c[1], out var score) && int.TryParse(c[2], out var bad) && int.TryParse(c[3], out var warn)
                && double.TryParse(c[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var free))
                list.Add(new HistoryPoint(when, score, bad, warn, free));
        }
        return list.OrderBy(p => p.When).ToList();
    }
}
