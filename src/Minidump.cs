/*
 * Finds the newest crash dumps in the Windows Minidump folder and turns each into a CrashInfo.
 * Read checks the header, builds a table of module names with base addresses and sizes, then walks
 * a stack region eight bytes at a time. It maps each value to the module whose range contains it.
 * Each module hit is resolved to a file path so that its version info can supply maker and
 * description, and the first one not made by Microsoft becomes the suspect. Failures go into Error
 * rather than being thrown, so one bad dump does not stop ReadAll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CareDesk;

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
    /// <summary>
    /// Stays empty when every module on the stack reports a Microsoft maker.
    /// </summary>
    public string Suspect = "";
    public string SuspectDetail = "";
    /// <summary>
    /// Null unless parsing stopped early, and fields set before that point keep their values.
    /// </summary>
    public string Error;
}

public static class Minidump
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");

    public static List<CrashInfo> ReadAll()
    {
        var list = new List<CrashInfo>();
        if (!Directory.Exists(Folder)) return list;
        // Only the 15 newest files by last write time are read, newest first.
        foreach (var f in Directory.GetFiles(Folder, "*.dmp").OrderByDescending(File.GetLastWriteTime).Take(15))
            list.Add(Read(f));
        return list;
    }

    static string Resolve(string p)
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The prefix is 12 characters, so "\SystemRoot\system32\drivers\x.sys" becomes the Windows
        // folder joined with "system32\drivers\x.sys". A bare "x.sys" is looked for under
        // System32\drivers.
        if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(root, p.Substring(12));
        if (p.StartsWith(@"\??\")) return p.Substring(4);
        if (!p.Contains('\\')) return Path.Combine(root, "System32", "drivers", p);
        return p;
    }

    public static CrashInfo Read(string path)
    {
        var ci = new CrashInfo { File = path, When = File.GetLastWriteTime(path) };
        try
        {
            var b = File.ReadAllBytes(path);
            // The 12288-byte minimum keeps the read at 0x38 and every Header read within the
            // array.
            if (b.Length < 12288 || Encoding.ASCII.GetString(b, 0, 8) != "PAGEDU64") { ci.Error = "Not a 64-bit kernel minidump."; return ci; }
            ci.Code = BitConverter.ToUInt32(b, 0x38);
            uint Header(int index) => BitConverter.ToUInt32(b, 0x2000 + index * 4);

            int stackRva = (int)Header(10), stackLen = (int)Header(11), listRva = (int)Header(12), count = (int)Header(13), listEnd = (int)Header(14);
            if (count <= 0 || listRva <= 0 || listEnd <= listRva) { ci.Error = "The dump has no driver list."; return ci; }
            // Entries are taken as equal in size: a list spanning 768 bytes with 4 entries gives
            // 192 bytes each.
            int entrySize = (listEnd - listRva) / count;

            var mods = new List<(ulong Base, uint Size, string Name)>();
            for (int i = 0; i < count; i++)
            {
                int e = listRva + i * entrySize;
                // A truncated entry ends the loop, while a bad name offset or length only skips
                // that entry.
                if (e + 8 + 72 > b.Length) break;
                int nameRva = (int)BitConverter.ToUInt32(b, e);
                ulong moduleBase = BitConverter.ToUInt64(b, e + 8 + 48);
                uint moduleSize = BitConverter.ToUInt32(b, e + 8 + 64);
                if (nameRva <= 0 || nameRva + 4 > b.Length) continue;
                int len = (int)BitConverter.ToUInt32(b, nameRva);
                if (len <= 0 || nameRva + 4 + len * 2 > b.Length) continue;
                mods.Add((moduleBase, moduleSize, Encoding.Unicode.GetString(b, nameRva + 4, len * 2)));
            }
            string Find(ulong va) { foreach (var m in mods) if (va >= m.Base && va < m.Base + m.Size) return m.Name; return null; }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 8 <= stackLen && stackRva + i + 8 <= b.Length; i += 8)
            {
                var name = Find(BitConverter.ToUInt64(b, stackRva + i));
                // Each module is listed once, at its first hit on the stack.
                if (name == null || !seen.Add(name)) continue;
                var full = Resolve(name);
                string company = "", desc = "";
                try { if (File.Exists(full)) { var vi = FileVersionInfo.GetVersionInfo(full); company = vi.CompanyName ?? ""; desc = vi.FileDescription ?? ""; } } catch { }
                string bare = Path.GetFileName(name);
                ci.OnStack.Add(bare);
                // An empty company, as when the file is missing or has no version info, also
                // counts as not Microsoft.
                if (ci.Suspect == "" && !company.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                {
                    ci.Suspect = bare;
                    ci.SuspectDetail = (desc + (company != "" ? " by " + company : "")).Trim();
                    if (ci.SuspectDetail == "") ci.SuspectDetail = "Maker unknown (the driver file is no longer on the PC)";
                }
            }
        }
        catch (Exception ex) { ci.Error = ex.Message; }
        return ci;
    }
}
