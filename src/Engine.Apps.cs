using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SF = System.Environment.SpecialFolder;

namespace CareDesk;

/// <summary>
/// The engine's commands about programs: what starts at sign-in, what is installed and what an
/// uninstaller left behind, app updates through winget, CareDesk's own scheduled tasks, and
/// browsers left running out of sight.
/// </summary>
public partial class Engine
{
    const StringComparison NoCase = StringComparison.OrdinalIgnoreCase;
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    static readonly string[] ApprovedLists = { "Run", "Run32", "StartupFolder" };

    // Each browser Privacy names, its program and its install folder inside Program Files,
    // Program Files (x86) or, for an install for one person only, their local app data.
    static readonly (string Name, string Exe, string Folder)[] BrowserApps =
    {
        ("Chrome", "chrome", @"Google\Chrome\Application"),
        ("Edge", "msedge", @"Microsoft\Edge\Application"),
        ("Brave", "brave", @"BraveSoftware\Brave-Browser\Application"),
        ("Firefox", "firefox", "Mozilla Firefox"),
    };

    /// <summary>The answer of a command that changes something: ok, or the reason it did not.</summary>
    static object Outcome(string error) => new { ok = error == "", error };

    // The machine's or this person's registry, always in its 64-bit view where Explorer keeps
    // the start-up switches. "HKLM" is the machine; anything else is the current user.
    static RegistryKey Hive(string hive, RegistryView view = RegistryView.Registry64) =>
        RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view);

    /// <summary>
    /// Everything that starts at sign-in: the Run keys of this person and of the machine (64- and
    /// 32-bit) and both Startup folders, each with the switch Task Manager shows for it.
    /// </summary>
    static object StartupList()
    {
        var items = new List<object>();
        void Add(string appr, string name, string entry, string command)
        {
            string hive = appr[..4];
            using var approved = Hive(hive).OpenSubKey(ApprovedKey + appr[5..]);
            // Explorer writes 12 bytes whose first is even (02 or 06) when on and odd (03) when
            // off. An entry with no value has never been switched off.
            bool enabled = approved?.GetValue(entry) is not byte[] { Length: > 0 } b || b[0] % 2 == 0;
            items.Add(new { name, entry, publisher = Publisher(command), command, scope = hive == "HKLM" ? "All accounts" : "This account",
                            appr, enabled, admin = hive == "HKLM" });
        }
        var runs = new List<(string Appr, RegistryView View)> { ("HKCU\\Run", RegistryView.Registry64), ("HKLM\\Run", RegistryView.Registry64) };
        // On 64-bit Windows, 32-bit programs register under WOW6432Node, which the 32-bit view reads.
        if (Environment.Is64BitOperatingSystem) runs.Add(("HKLM\\Run32", RegistryView.Registry32));
        foreach (var (appr, view) in runs)
        {
            using var run = Hive(appr[..4], view).OpenSubKey(RunKey);
            foreach (var v in run?.GetValueNames() ?? Array.Empty<string>())
                if (v != "" && run.GetValue(v) is string cmd) Add(appr, v, v, cmd);
        }
        foreach (var (appr, folder) in new[] { ("HKCU\\StartupFolder", SF.Startup), ("HKLM\\StartupFolder", SF.CommonStartup) })
        {
            string dir = Environment.GetFolderPath(folder);
            if (dir == "") continue;
            // A shortcut's command is the shortcut itself: reading its target needs the shell's
            // COM objects, so a shortcut shows no publisher.
            foreach (var f in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).Equals("desktop.ini", NoCase)))
                Add(appr, Path.GetFileNameWithoutExtension(f), Path.GetFileName(f), f);
        }
        return items;
    }

    // The company in the version information of the program a command starts: the quoted path,
    // or everything up to ".exe". For example, "C:\Tools\tool.exe /min" reads C:\Tools\tool.exe.
    static string Publisher(string command)
    {
        try
        {
            string cmd = Environment.ExpandEnvironmentVariables(command.Trim());
            int exe = cmd.IndexOf(".exe", NoCase);
            string file = cmd.StartsWith('"') ? cmd[1..].Split('"')[0] : exe >= 0 ? cmd[..(exe + 4)] : cmd;
            return Path.IsPathFullyQualified(file) && File.Exists(file) ? FileVersionInfo.GetVersionInfo(file).CompanyName?.Trim() ?? "" : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Switches a start-up entry on or off, arg "appr|entry|1" or "...|0", the way Task Manager
    /// does: only its StartupApproved value changes, so the entry itself stays and can be turned back on.
    /// </summary>
    static object StartupSet(string arg)
    {
        var a = arg.Split('|');
        string[] where = a[0].Split('\\');
        if (a.Length < 3 || where.Length != 2 || where[0] is not ("HKCU" or "HKLM") || !ApprovedLists.Contains(where[1]))
            return Outcome("CareDesk could not tell which start-up entry to change.");
        bool on = a[^1] == "1";
        try
        {
            using var key = Hive(where[0]).CreateSubKey(ApprovedKey + where[1]);
            var value = new byte[12];
            value[0] = (byte)(on ? 2 : 3);
            // Explorer records when an entry was turned off, as a FILETIME in the last 8 bytes.
            if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
            key.SetValue(string.Join("|", a[1..^1]), value, RegistryValueKind.Binary);
            return Outcome("");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException)
        {
            return Outcome("Windows did not allow the change. Entries for all accounts need administrator rights.");
        }
        catch (Exception e) { return Outcome("Windows did not save the change: " + e.Message); }
    }

    /// <summary>
    /// The installed programs, as Settings' list of apps shows them: the Uninstall keys of the
    /// machine (64- and 32-bit) and of this person, without system parts, updates, or entries
    /// that have no name or no uninstaller.
    /// </summary>
    static object ProgramsFull()
    {
        const string path = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        var seen = new HashSet<string>();
        var list = new List<object>();
        foreach (var (hive, view) in new[] { ("HKLM", RegistryView.Registry64), ("HKLM", RegistryView.Registry32), ("HKCU", RegistryView.Registry64) })
        {
            using var root = Hive(hive, view).OpenSubKey(path);
            foreach (var sub in root?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var k = root.OpenSubKey(sub);
                if (k?.GetValue("DisplayName") is not string name || name.Trim() == "" || k.GetValue("UninstallString") is not string uninstall || uninstall.Trim() == ""
                    || Equals(k.GetValue("SystemComponent"), 1) || k.GetValue("ParentKeyName") != null || k.GetValue("ReleaseType") != null)
                    continue;
                string version = k.GetValue("DisplayVersion")?.ToString() ?? "";
                // A program can show in both views; the same name and version count once.
                if (!seen.Add(name + "\n" + version)) continue;
                bool dated = DateTime.TryParseExact(k.GetValue("InstallDate") as string, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var day);
                list.Add(new
                {
                    name, publisher = k.GetValue("Publisher")?.ToString() ?? "", version,
                    // EstimatedSize is in KB.
                    bytes = k.GetValue("EstimatedSize") is int kb ? (uint)kb * 1024L : 0,
                    installed = dated ? day.ToString("d MMM yyyy") : "", uninstall,
                    location = k.GetValue("InstallLocation")?.ToString() ?? "",
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Folders a program may have left behind, arg "name|location": its install folder if it is
    /// still there, and folders named after it directly inside Program Files, Program Files
    /// (x86), ProgramData and the roaming and local app data. Folders shared with Windows or
    /// other programs, and every folder above them, are never offered.
    /// </summary>
    static object Leftovers(string arg)
    {
        int bar = arg.LastIndexOf('|');
        string name = (bar < 0 ? arg : arg[..bar]).Trim(), location = bar < 0 ? "" : arg[(bar + 1)..].Trim().Trim('"');
        static string Full(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
        var roots = new[] { SF.ProgramFiles, SF.ProgramFilesX86, SF.CommonApplicationData, SF.ApplicationData, SF.LocalApplicationData }
            .Select(Environment.GetFolderPath).Where(r => r != "").Select(Full).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string windows = Environment.GetFolderPath(SF.Windows), home = Full(Environment.GetFolderPath(SF.UserProfile));
        var shared = roots.Concat(new[] { windows, home, Environment.GetFolderPath(SF.CommonProgramFiles), Environment.GetFolderPath(SF.CommonProgramFilesX86) })
            .Where(p => p != "").Select(Full).ToList();
        char sep = Path.DirectorySeparatorChar;
        // Refused: a drive root, a shared folder or any folder above one, anything inside Windows,
        // and anything directly inside the home folder or beside it (another account's home).
        bool Allowed(string dir) => Path.GetPathRoot(dir) != dir
            && !shared.Any(s => s.Equals(dir, NoCase) || s.StartsWith(dir + sep, NoCase))
            && !(windows != "" && dir.StartsWith(Full(windows) + sep, NoCase))
            && Path.GetDirectoryName(dir) is string up && !up.Equals(home, NoCase) && !up.Equals(Path.GetDirectoryName(home), NoCase);

        var found = new List<string>();
        if (Path.IsPathFullyQualified(location) && Directory.Exists(location) && Allowed(Full(location))) found.Add(Full(location));
        // Besides the exact name, the name without a trailing version or bracketed note, when
        // that is still at least 4 characters: "7-Zip 23.01 (x64)" also finds a folder "7-Zip".
        // Only a dotted version is cut, so "Microsoft 365" never becomes "Microsoft".
        string stem = Regex.Replace(name, @"(\s+(\([^()]*\)|-|v?\d+(\.\d+)+))+$", "", RegexOptions.IgnoreCase);
        var names = new[] { name, stem }.Where(n => n.Length >= (n == name ? 1 : 4) && n.Trim('.') != "" && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0).Distinct();
        foreach (var dir in roots.SelectMany(r => names.Select(n => Path.Combine(r, n))))
            if (Directory.Exists(dir) && Allowed(Full(dir)) && !found.Contains(Full(dir), StringComparer.OrdinalIgnoreCase)) found.Add(Full(dir));
        return found.Select(path => new { path, bytes = FolderBytes(path) }).ToList();
    }

    // A folder's size. Links and junctions inside it are not followed, so nothing outside it counts.
    static long FolderBytes(string dir) => new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions
        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length);

    /// <summary>
    /// The programs winget can update from its own catalogue, as rows [name, id, current
    /// version, new version], read from the table "winget upgrade" prints. Only the winget
    /// source is asked, since CareDesk updates from it; packages whose installed version
    /// winget cannot tell are left out, as winget itself does.
    /// </summary>
    static object UpdatesList()
    {
        var rows = new List<string[]>();
        (int Code, string Output) r;
        try
        {
            var psi = new ProcessStartInfo("winget") { StandardOutputEncoding = Encoding.UTF8 };
            foreach (var a in new[] { "upgrade", "--source", "winget", "--accept-source-agreements", "--disable-interactivity" }) psi.ArgumentList.Add(a);
            r = Exec(psi);
        }
        catch (Win32Exception)
        {
            return new { ok = false, rows, error = "winget (Windows' package manager) is not installed on this PC. It comes with the App Installer from the Microsoft Store." };
        }
        // winget draws a spinner before the table and wipes it with a carriage return; only what
        // follows the last one on a line stays on screen.
        var lines = r.Output.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToList();
        int dashes = lines.FindIndex(l => l.StartsWith("---"));
        if (dashes < 1)
        {
            string why = lines.LastOrDefault(l => l.Trim() != "")?.Trim() ?? "";
            return r.Code == 0 ? new { ok = true, rows, error = "" }
                : new { ok = false, rows, error = $"winget could not check for updates (code 0x{r.Code:X8}). {why}".Trim() };
        }
        // The header's words are localised, so only their positions are used: each column starts
        // where a header word starts. winget always leaves a space before a later column in each row,
        // so a word after a single space may instead be the second half of a header with a space in
        // it (Korean "장치 ID", "사용 가능"), and is told apart by the rows, whose cells run on beneath
        // it. Only lines as long as the first row count here: every row ends in the source column.
        // Long names are cut short by winget with "…" and stay in their column.
        var header = Cells(lines[dashes - 1]);
        var body = lines.Skip(dashes + 1).Select(Cells).ToList();
        bool Gap(List<string> l, int at) => l.Count < at || l[at - 1] == " ";
        var full = body.TakeWhile(l => l.Count >= body[0].Count).ToList();
        var starts = Enumerable.Range(0, header.Count).Where(i => header[i] != " " && (i == 0 || header[i - 1] == " "
            && (i > 1 && header[i - 2] == " " || full.All(l => Gap(l, i))))).ToList();
        if (starts.Count < 4) return new { ok = false, rows, error = "winget answered in a layout CareDesk does not know." };
        foreach (var line in body)
        {
            // The table ends at the first line that is not a row: one too short to reach the new
            // version (a blank line) or without a space before each later column, such as the
            // closing "2 upgrades available." in any language. Notes about other packages, and a
            // second table of those winget only updates when asked for by name, come after it.
            if (line.Count <= starts[3] || !starts.Skip(1).All(s => Gap(line, s))) break;
            var cells = Enumerable.Range(0, 4).Select(c => string.Concat(line.Take(c + 1 < starts.Count ? starts[c + 1] : line.Count).Skip(starts[c])).Trim()).ToArray();
            if (cells[1] != "") rows.Add(cells);
        }
        return new { ok = true, rows, error = "" };
    }

    // Where winget pads its columns, it counts a letter with any accents on it as one cell on screen
    // and a Chinese, Japanese or Korean letter or an emoji as two: the letters Unicode 14 calls East
    // Asian wide or full-width, in these ranges.
    static readonly (int From, int To)[] Wide =
    {
        (0x1100, 0x115F), (0x231A, 0x231B), (0x2329, 0x232A), (0x23E9, 0x23EC), (0x23F0, 0x23F0), (0x23F3, 0x23F3), (0x25FD, 0x25FE),
        (0x2614, 0x2615), (0x2648, 0x2653), (0x267F, 0x267F), (0x2693, 0x2693), (0x26A1, 0x26A1), (0x26AA, 0x26AB), (0x26BD, 0x26BE),
        (0x26C4, 0x26C5), (0x26CE, 0x26CE), (0x26D4, 0x26D4), (0x26EA, 0x26EA), (0x26F2, 0x26F3), (0x26F5, 0x26F5), (0x26FA, 0x26FA),
        (0x26FD, 0x26FD), (0x2705, 0x2705), (0x270A, 0x270B), (0x2728, 0x2728), (0x274C, 0x274C), (0x274E, 0x274E), (0x2753, 0x2755),
        (0x2757, 0x2757), (0x2795, 0x2797), (0x27B0, 0x27B0), (0x27BF, 0x27BF), (0x2B1B, 0x2B1C), (0x2B50, 0x2B50), (0x2B55, 0x2B55),
        (0x2E80, 0x303E), (0x3041, 0x3247), (0x3250, 0x4DBF), (0x4E00, 0xA4C6), (0xA960, 0xA97C), (0xAC00, 0xD7A3), (0xF900, 0xFAD9),
        (0xFE10, 0xFE19), (0xFE30, 0xFE6B), (0xFF01, 0xFF60), (0xFFE0, 0xFFE6), (0x16FE0, 0x1B2FB), (0x1F004, 0x1F004), (0x1F0CF, 0x1F0CF),
        (0x1F18E, 0x1F18E), (0x1F191, 0x1F19A), (0x1F200, 0x1F320), (0x1F32D, 0x1F335), (0x1F337, 0x1F37C), (0x1F37E, 0x1F393), (0x1F3A0, 0x1F3CA),
        (0x1F3CF, 0x1F3D3), (0x1F3E0, 0x1F3F0), (0x1F3F4, 0x1F3F4), (0x1F3F8, 0x1F43E), (0x1F440, 0x1F440), (0x1F442, 0x1F4FC), (0x1F4FF, 0x1F53D),
        (0x1F54B, 0x1F54E), (0x1F550, 0x1F567), (0x1F57A, 0x1F57A), (0x1F595, 0x1F596), (0x1F5A4, 0x1F5A4), (0x1F5FB, 0x1F64F), (0x1F680, 0x1F6C5),
        (0x1F6CC, 0x1F6CC), (0x1F6D0, 0x1F6D2), (0x1F6D5, 0x1F6DF), (0x1F6EB, 0x1F6EC), (0x1F6F4, 0x1F6FC), (0x1F7E0, 0x1F7F0), (0x1F90C, 0x1F93A),
        (0x1F93C, 0x1F945), (0x1F947, 0x1F9FF), (0x1FA70, 0x1FAFF), (0x20000, 0x3FFFD),
    };

    // A line of winget's output as the cells it takes on screen, each holding the letter that starts
    // there; the second cell of a wide letter holds "".
    static List<string> Cells(string line)
    {
        var cells = new List<string>();
        for (var e = StringInfo.GetTextElementEnumerator(line); e.MoveNext();)
        {
            cells.Add(e.GetTextElement());
            if (Rune.TryGetRuneAt(e.GetTextElement(), 0, out var r) && Wide.Any(w => r.Value >= w.From && r.Value <= w.To)) cells.Add("");
        }
        return cells;
    }

    // Runs Windows' schtasks.exe with each value as its own argument.
    static (int Code, string Output) Schtasks(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Exec(psi);
    }

    static bool TaskExists(string name) => Schtasks("/Query", "/TN", name).Code == 0;

    /// <summary>Which background option is set: 2 for the tray monitor's task, 1 for the weekly check's, 0 for neither.</summary>
    static object TaskGet() => new { mode = TaskExists(App.TrayTask) ? 2 : TaskExists(App.WeeklyTask) ? 1 : 0 };

    /// <summary>
    /// Sets the background option, arg "mode|exe path": removes both of CareDesk's tasks, then for
    /// 1 adds the weekly check (Sundays at 12:00, or as soon as possible after a missed one) and
    /// for 2 the tray monitor (at this person's sign-in), both with administrator rights.
    /// </summary>
    static object TaskSet(string arg)
    {
        int bar = arg.IndexOf('|');
        string mode = bar < 0 ? arg : arg[..bar], exe = bar < 0 ? "" : arg[(bar + 1)..];
        if (mode is not ("0" or "1" or "2")) return Outcome("CareDesk did not recognise that background option.");
        if (mode != "0" && !(Path.IsPathFullyQualified(exe) && exe.EndsWith(".exe", NoCase) && File.Exists(exe)))
            return Outcome("CareDesk could not find its own program file, so no task was added.");
        string file = null;
        try
        {
            foreach (var task in new[] { App.WeeklyTask, App.TrayTask })
                if (TaskExists(task) && Schtasks("/Delete", "/TN", task, "/F") is { Code: not 0 } d)
                    return Outcome($"Windows did not remove the task \"{task}\": {d.Output.Trim()}");
            if (mode == "0") return Outcome("");
            bool weekly = mode == "1";
            string user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
            // schtasks has no switch for "run as soon as possible after a missed start", so the
            // task is described in Task Scheduler's XML. 7 January 2024 was a Sunday. Battery
            // power stops neither task, and the tray monitor has no time limit (the default is 3 days).
            string trigger = weekly
                ? "<CalendarTrigger><StartBoundary>2024-01-07T12:00:00</StartBoundary><ScheduleByWeek><DaysOfWeek><Sunday /></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek></CalendarTrigger>"
                : $"<LogonTrigger><UserId>{user}</UserId></LogonTrigger>";
            string xml = $"""
                <?xml version="1.0" encoding="UTF-16"?>
                <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
                  <Triggers>{trigger}</Triggers>
                  <Principals><Principal id="Author"><UserId>{user}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
                  <Settings>
                    <StartWhenAvailable>true</StartWhenAvailable>
                    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                    {(weekly ? "" : "<ExecutionTimeLimit>PT0S</ExecutionTimeLimit>")}
                  </Settings>
                  <Actions Context="Author"><Exec><Command>{SecurityElement.Escape(exe)}</Command><Arguments>{(weekly ? "--background-check" : "--tray")}</Arguments></Exec></Actions>
                </Task>
                """;
            file = Path.GetTempFileName();
            File.WriteAllText(file, xml, Encoding.Unicode);
            var c = Schtasks("/Create", "/TN", weekly ? App.WeeklyTask : App.TrayTask, "/XML", file, "/F");
            return Outcome(c.Code == 0 ? "" : "Windows did not add the scheduled task: " + c.Output.Trim());
        }
        catch (Exception e) { return Outcome("The scheduled task could not be changed: " + e.Message); }
        finally { if (file != null) try { File.Delete(file); } catch { } }
    }

    // A browser's own processes in this sign-in session: its program, run from its own install
    // folder. Programs that carry a private copy of the browser engine keep it elsewhere and are
    // left out, and so are processes that end or cannot be read while this looks.
    static List<Process> BrowserProcesses((string Name, string Exe, string Folder) b)
    {
        var homes = new[] { SF.ProgramFiles, SF.ProgramFilesX86, SF.LocalApplicationData }.Select(Environment.GetFolderPath)
            .Where(r => r != "").Select(r => Path.Combine(r, b.Folder) + "\\").ToList();
        int session = Process.GetCurrentProcess().SessionId;
        return Process.GetProcessesByName(b.Exe).Where(p =>
        {
            try { return p.SessionId == session && homes.Any(h => p.MainModule!.FileName.StartsWith(h, NoCase)); }
            catch { return false; }
        }).ToList();
    }

    static bool HasWindow(Process p) { try { return p.MainWindowHandle != IntPtr.Zero; } catch { return false; } }

    /// <summary>For each browser, whether it is running and how many of its processes have a window.</summary>
    static object BrowserState() => BrowserApps.ToDictionary(b => b.Name, b =>
    {
        var ps = BrowserProcesses(b);
        return new { running = ps.Count > 0, windows = ps.Count(HasWindow) };
    });

    /// <summary>
    /// Ends a browser that runs with no window, by the name Privacy gives it. A browser with a
    /// window is refused, so no open tabs are lost.
    /// </summary>
    static object BrowserClose(string browser)
    {
        var app = BrowserApps.FirstOrDefault(b => b.Name == browser);
        if (app.Name == null) return Outcome("CareDesk does not know a browser called " + browser + ".");
        var ps = BrowserProcesses(app);
        if (ps.Any(HasWindow)) return Outcome(browser + " has a window open, so CareDesk left it running. Close it yourself so you can keep your tabs.");
        foreach (var p in ps)
        {
            try { p.Kill(entireProcessTree: true); }
            // Ending the first process usually ends the others with it.
            catch (InvalidOperationException) { }
            catch (Exception e) { return Outcome("Windows did not let CareDesk close " + browser + ": " + e.Message); }
        }
        return Outcome("");
    }
}
