using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace CareDesk;

/// <summary>
/// Runs a Windows tool (DISM, sfc, winget) with no window and shows what it prints as it prints it,
/// so a long repair or update can be followed and the reason for a failure read afterwards.
/// </summary>
public class ConsolePanel
{
    static int running;
    // A percentage such as DISM's "[==== 45.2% ====]" or sfc's "Verification 45% complete."; some
    // languages write a decimal comma or a space before the sign ("45,2 %").
    static readonly Regex Percent = new(@"(\d{1,3}(?:[.,]\d+)?)\s?%");

    readonly TextBox box = new()
    {
        IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 260, Padding = new Thickness(10, 8, 10, 8),
        Background = Ui.R("CardAlt"), Foreground = Ui.R("Text"), BorderBrush = Ui.R("Line"), BorderThickness = new Thickness(1)
    };
    readonly StringBuilder all = new();
    // Where the last line starts when it ended in a bare carriage return, or -1. Such a line is
    // replaced by the next one, as a console window redraws sfc's and DISM's progress in place.
    int open = -1;

    /// <summary>True while any panel has a program running; jobs that share the panels refuse to start then.</summary>
    public static bool Running => running > 0;

    /// <summary>The output box to place on a page: read-only, monospace, keeping the newest line in view.</summary>
    public FrameworkElement Root => box;

    /// <summary>Everything shown so far, one line per "\n".</summary>
    public string Text => all.ToString();

    /// <summary>Raised on the UI thread with the percentage whenever a line carries one.</summary>
    public event Action<double> Progress;

    /// <summary>
    /// Runs file with args and returns its exit code, or -1 when it could not start (the reason is
    /// shown). Writes the title first; append false clears earlier output. unicode reads the output as
    /// UTF-16 (sfc writes that); winget's is read as UTF-8, which it writes when redirected; any other
    /// program's is read in the system's OEM code page.
    /// </summary>
    public async Task<int> Run(string title, string file, string args, bool unicode, bool append)
    {
        if (!append) { all.Clear(); box.Clear(); }
        open = -1;
        Show(title, false);
        var enc = unicode ? Encoding.Unicode
            : Path.GetFileNameWithoutExtension(file).Equals("winget", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Engine.Oem;
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = enc, StandardErrorEncoding = enc
        };
        Process p;
        try { p = Process.Start(psi)!; }
        catch (Exception e) { Show(file + " could not be started: " + e.Message, false); return -1; }
        running++;
        try
        {
            using (p)
            {
                // Both streams are read to their end as well as the exit awaited, so no output is
                // lost after the program ends.
                await Task.WhenAll(Task.Run(() => Pump(p.StandardOutput)), Task.Run(() => Pump(p.StandardError)), p.WaitForExitAsync());
                open = -1;
                Show("Finished with exit code " + p.ExitCode + ".", false);
                return p.ExitCode;
            }
        }
        finally { running--; }
    }

    // Reads one stream as it arrives, cuts it into lines and hands each piece to the UI thread.
    // "\r\n" ends a line; a bare "\r" ends one that the next replaces; a lone "\n" ends one too.
    async Task Pump(StreamReader r)
    {
        var buf = new char[4096];
        var cur = new StringBuilder();
        bool cr = false;
        int n;
        while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0)
        {
            // A null line keeps the open line as it is: the "\n" of a "\r\n".
            var lines = new List<(string Line, bool Open)>();
            for (int i = 0; i < n; i++)
            {
                char c = buf[i];
                if (c == '\r') { lines.Add((cur.ToString(), true)); cur.Clear(); }
                else if (c == '\n') { lines.Add((cr ? null : cur.ToString(), false)); cur.Clear(); }
                else cur.Append(c);
                cr = c == '\r';
            }
            if (lines.Count > 0) await box.Dispatcher.InvokeAsync(() => { foreach (var (l, o) in lines) Show(l, o); });
        }
        var rest = cur.ToString();
        if (rest != "") await box.Dispatcher.InvokeAsync(() => Show(rest, false));
    }

    void Show(string line, bool isOpen)
    {
        if (line == null) { open = -1; return; }
        if (open >= 0) { all.Length = open; box.Text = all.ToString(); }
        open = isOpen ? all.Length : -1;
        all.Append(line).Append('\n');
        box.AppendText(line + "\n");
        box.ScrollToEnd();
        var m = Percent.Match(line);
        if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pc) && pc <= 100)
            Progress?.Invoke(pc);
    }
}
