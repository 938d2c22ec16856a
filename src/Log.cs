using System.IO;

namespace CareDesk;

/// <summary>
/// The activity log: one line for everything CareDesk does or finds, in a file per month under
/// %LocalAppData%\CareDesk\Logs, so the person can always see what was changed and when.
/// </summary>
public static class Log
{
    public static string Folder => Path.Combine(Store.Folder, "Logs");

    static readonly object gate = new();

    /// <summary>Adds a line with the time. Writing the log never fails the work it records.</summary>
    public static void Write(string text)
    {
        // Each entry is kept on one line, so an error with a stack trace stays one entry.
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (text ?? "").ReplaceLineEndings(" ") + Environment.NewLine;
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"activity-{DateTime.Now:yyyy-MM}.log"), line);
            }
        }
        catch { }
    }

    /// <summary>The newest n entries, newest first, each as { when, text }.</summary>
    public static List<string[]> Tail(int n)
    {
        var rows = new List<string[]>();
        if (!Directory.Exists(Folder)) return rows;
        // The month in the file name sorts as text, so the newest file comes first.
        foreach (var f in Directory.GetFiles(Folder, "activity-*.log").OrderByDescending(f => f, StringComparer.Ordinal))
        {
            string[] lines;
            try
            {
                using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                lines = new StreamReader(s).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            catch { continue; }
            for (int i = lines.Length - 1; i >= 0 && rows.Count < n; i--)
            {
                var cut = lines[i].IndexOf('\t');
                if (cut > 0) rows.Add(new[] { lines[i][..cut], lines[i][(cut + 1)..] });
            }
            if (rows.Count >= n) break;
        }
        return rows;
    }
}
