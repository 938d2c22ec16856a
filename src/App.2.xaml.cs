using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CareDesk;

public partial class MainWindow : Window
{
    async Task GrabShot(string name)
    {
        await Task.Delay(900);
        var content = (FrameworkElement)Content;
        // At 96 DPI one pixel equals one device-independent unit. The fractional part of the size
        // is cut off.
        var bmp = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight,
                                         96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(content);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(Path.Combine(shotDir, name + ".png"));
        enc.Save(f);
    }

    async Task Prove(string name, Func<Task> f)
    {
        // Failures are logged rather than rethrown, so one failing self-test does not stop the
        // rest.
        try { await Work("Self-test: " + name, f); log.AppendLine("ok   " + name); }
        catch (Exception e) { log.AppendLine("FAIL " + name + ": " + e.Message); }
    }

    async Task CheckUpdates()
    {
        updateBtn.IsEnabled = false;
        updateStatus.Text = "";
        updateList.Children.Clear();
        updateList.Children.Add(Ui.Loading("Asking the package catalogue for newer versions...", null));
        var r = await eng.Run("updates-list", null);
        // Cleared before the result is checked, so a failed check leaves no stale updates behind.
        updateFound.Clear();
        if (!r.GetProperty("ok").GetBoolean())
        {
            updateList.Children.Clear();
            updateRows.Clear();
            updateList.Children.Add(Empty(r.GetProperty("error").ToString()));
            return;
        }
        foreach (var row in r.GetProperty("rows").EnumerateArray())
        {
            var cells = row.EnumerateArray().Select(x => x.ToString()).ToArray();
            // Rows with fewer than 4 cells are dropped. Later code reads cell 1 to decide whether
            // an update is a security update.
            if (cells.Length >= 4) updateFound.Add(cells);
        }
        RenderUpdates();
        Log.Write($"App updates check: {updateFound.Count} available, {updateFound.Count(v => UpdateRules.IsSecurity(v[1]))} of them security updates");
    }
}

/// <summary>
/// Reads the .dmp files Windows writes when the operating system itself stops.
///
/// Windows records the whole list of loaded drivers and their address ranges at crash time.
/// Most of them are Microsoft's. The first driver on the stack whose maker is not Microsoft
/// is reported as the suspect.
/// </summary>
public class CrashInfo
{
    public string File;
    public DateTime When;
    public uint Code;
    public List<string> OnStack = new();
    public string Suspect = "";
    public string SuspectDetail = "";
    public string Error;
}

public static class Minidump
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");

    public static List<CrashInfo> ReadAll()
    {
        var list = new List<CrashInfo>();
        if (!Directory.Exists(Folder)) return list;
        // Only the 15 most recently written dumps are read, newest first.
        foreach (var f in Directory.GetFiles(Folder, "*.dmp").OrderByDescending(File.GetLastWriteTime).Take(15))
            list.Add(Read(f));
        return list;
    }

    static string Resolve(string p)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Drops the 12-character \SystemRoot\ prefix and roots the rest in the Windows folder.
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(root, p.Substring(12));
        if (p.StartsWith(@"\??\")) return p.Substring(4);
        // A bare file name is looked for in System32\drivers.
        if (!p.Contains('\\')) return Path.Combine(root, "System32", "drivers", p);
        return p;
    }

    public static CrashInfo Read(string path)
    {
        var ci = new CrashInfo { File = path, When = File.GetLastWriteTime(path) };
        try
        {
            var b = File.ReadAllBytes(path);
            // The header fields are read up to 0x2000 + 14*4, so files shorter than 12288 bytes or
            // without the PAGEDU64 signature are rejected before any offset is used.
            if (b.Length < 12288 || Encoding.ASCII.GetString(b, 0, 8) != "PAGEDU64") { ci.Error = "Not a 64-bit kernel minidump."; return ci; }
            ci.Code = BitConverter.ToUInt32(b, 0x38);
            uint U(int ct) => BitConverter.ToUInt32(b, 0x2000 + ct * 4);

            int stackRva = (int)U(10), stackLen = (int)U(11), listRva = (int)U(12), count = (int)U(13), listEnd = (int)U(14);
            if (count <= 0 || listRva <= 0 || listEnd <= listRva) { ci.Error = "The dump has no driver list."; return ci; }
            // Entry size is derived from the list span. For example, a span of 1080 bytes with
            // count 10 gives 108 bytes per entry.
            int esz = (listEnd - listRva) / count;

            var mods = new List<(ulong Base, uint Size, string Name)>();
            for (int i = 0; i < count; i++)
            {
                int e = listRva + i * esz;
                // Each entry is read up to 8 + 72 bytes in, so the loop stops at the first entry
                // that would run past the end of the file.
                if (e + 8 + 72 > b.Length) break;
                int nameRva = (int)BitConverter.ToUInt32(b, e);
                ulong mb = BitConverter.ToUInt64(b, e + 8 + 48);
                uint ms = BitConverter.ToUInt32(b, e + 8 + 64);
                // Entries whose name offset or length falls outside the file are skipped, not
                // treated as errors.
                if (nameRva <= 0 || nameRva + 4 > b.Length) continue;
                int len = (int)BitConverter.ToUInt32(b, nameRva);
                // The length is in UTF-16 characters, so it is doubled to get bytes.
                if (len <= 0 || nameRva + 4 + len * 2 > b.Length) continue;
                mods.Add((mb, ms, Encoding.Unicode.GetString(b, nameRva + 4, len * 2)));
            }
            // Returns the first module whose range [Base, Base+Size) holds the address, or null
            // when the value points into no module.
            string Find(ulong va) { foreach (var m in mods) if (va >= m.Base && va < m.Base + m.Size) return m.Name; return null; }

            var fr = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The stack is scanned as 64-bit values, 8 bytes at a time. The scan is bounded by
            // both the declared stack length and the file size.
            for (int i = 0; i + 8 <= stackLen && stackRva + i + 8 <= b.Length; i += 8)
            {
                var nm = Find(BitConverter.ToUInt64(b, stackRva + i));
                // Each driver is listed once, in the order it is first seen on the stack.
                if (nm == null || !fr.Add(nm)) continue;
                var full = Resolve(nm);
                string co = "", desc = "";
                // Any failure reading version info leaves the maker empty.
                try { if (File.Exists(full)) { var vi = FileVersionInfo.GetVersionInfo(full); co = vi.CompanyName ?? ""; desc = vi.FileDescription ?? ""; } } catch { }
                string bare = Path.GetFileName(nm);
                ci.OnStack.Add(bare);
                // An empty maker does not contain "Microsoft", so a driver whose file is missing
                // or unreadable can become the suspect.
                if (ci.Suspect == "" && !co.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                {
                    ci.Suspect = bare;
                    ci.SuspectDetail = (desc + (co != "" ? " by " + co : "")).Trim();
                    if (ci.SuspectDetail == "") ci.SuspectDetail = "Maker unknown (the driver file is no longer on the PC)";
                }
            }
        }
        catch (Exception ex) { ci.Error = ex.Message; }
        return ci;
    }
}

/// <summary>
/// A small wrapper over winsqlite3.dll.
/// </summary>

internal sealed class Sqlite : IDisposable
{
    const string D = "winsqlite3.dll";
    IntPtr db;

    [DllImport(D)] static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(D)] static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(D)] static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr stmt, IntPtr tail);
    [DllImport(D)] static extern int sqlite3_step(IntPtr stmt);
    [DllImport(D)] static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(D)] static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
    [DllImport(D)] static extern long sqlite3_column_int64(IntPtr stmt, int col);
    [DllImport(D)] static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(D)] static extern int sqlite3_busy_timeout(IntPtr db, int ms);

    static byte[] Z(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");
    string Msg() => db != IntPtr.Zero ? Marshal.PtrToStringUTF8(sqlite3_errmsg(db)) ?? "" : "the file could not be opened";

    public Sqlite(string file, bool write, bool create = false)
    {
        // Open flags are SQLite's: 1 for read-only, 2 for read-write, 6 for read-write plus
        // create.
        int ok = sqlite3_open_v2(Z(file), out db, write ? (create ? 6 : 2) : 1, IntPtr.Zero);
        // The handle is closed even when opening fails, since SQLite can return one on error. The
        // message is read first, while the handle is still valid.
        if (ok != 0) { var m = Msg(); Dispose(); throw new IOException(m); }
        sqlite3_busy_timeout(db, 1500);
    }

    /// <summary>
    /// Runs a query, handing each row out by column index.
    ///
    /// Copies are taken before the next step, because the pointers from
    /// sqlite3_column_text only stay valid until then.
    /// </summary>
    public void Query(string sql, Action<Func<int, string>, Func<int, long>> row)
    {
        int r = sqlite3_prepare_v2(db, Z(sql), -1, out var st, IntPtr.Zero);
        if (r != 0) throw new IOException(Msg());
        try
        {
            // 100 means another row is ready. A null callback, as from Exec, just steps the query
            // through.
            while ((r = sqlite3_step(st)) == 100)
                row?.Invoke(i => Marshal.PtrToStringUTF8(sqlite3_column_text(st, i)) ?? "",
                            i =>sqlite3_column_int64(st, i));
            // Anything other than 101 (done) after stepping is an error. The statement is
            // finalized either way.
            if (r != 101) throw new IOException(Msg());
        }
        finally { sqlite3_finalize(st); }
    }

    public void Exec(string sql) => Query(sql, null);

    public void Dispose()
    {
        if (db != IntPtr.Zero) { sqlite3_close_v2(db); db = IntPtr.Zero; }
    }
}
