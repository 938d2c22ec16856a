using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Xml.Linq;
using Microsoft.Win32;

namespace CareDesk;

/// <summary>
/// The health check and the tray's quick check. Both only read what Windows already records (its
/// event logs, WMI and the registry); nothing here changes the PC, as the Help page promises.
/// </summary>
public partial class Engine
{
    const string Cimv2 = @"root\cimv2", Storage = @"root\Microsoft\Windows\Storage";
    // Event log filters measure age in milliseconds: 30 days is 2,592,000,000.
    const string LastMonth = "TimeCreated[timediff(@SystemTime) <= 2592000000]";
    const string BlueScreen = "Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck'] and EventID=1001";
    const string PowerLoss = "Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41";
    internal const double Gb = 1073741824;

    static List<HealthItem> Checks(string group)
    {
        (string Id, string Title, Func<IEnumerable<HealthItem>> Run)[] checks = group switch
        {
            "Crashes" =>
            [
                ("crashes", "Blue screens and sudden switch-offs", () => [Crashes()]),
                ("appcrash", "Programs that crash or freeze", () => [AppCrashes()]),
                ("whea", "Hardware errors", () => [HardwareErrors()]),
                ("memtest", "Memory test", () => [MemoryTest()]),
            ],
            "Drives" =>
            [
                ("smart", "Drive failure warnings", () => [FailureWarnings()]),
                ("disks", "Drive health", DriveHealth),
                ("diskerr", "Disk and file-system errors", () => [DiskErrors()]),
                ("vols", "Free space", Volumes),
            ],
            "Security" =>
            [
                ("av", "Antivirus", () => [Antivirus()]),
                ("fw", "Firewall", () => [Firewall()]),
                ("uac", "User Account Control", () => [Uac()]),
                ("accounts", "User accounts", () => [Accounts()]),
                ("tpm", "Security chip (TPM)", () => [Tpm()]),
                ("backup", "Backup", () => [Backup()]),
            ],
            "Updates" =>
            [
                ("winver", "Windows version", () => [WindowsVersion()]),
                ("updates", "Latest Windows update", () => [LastUpdate()]),
                ("updfail", "Failed updates", () => [FailedUpdates()]),
                ("reboot", "Restart for updates", () => [RestartPending()]),
            ],
            "System" =>
            [
                ("ram", "Memory (RAM)", () => [Memory()]),
                ("gpus", "Graphics", Graphics),
                ("devices", "Devices", () => [Devices()]),
                ("syslog", "System log", () => [SystemLog()]),
                ("bios", "PC model and BIOS", () => [Bios()]),
            ],
            _ => throw new ArgumentException("The health check has no group called " + group + "."),
        };
        var items = new List<HealthItem>();
        foreach (var (id, title, run) in checks)
        {
            try
            {
                // A check that finds one thing takes its Id and Title from this table; one that finds
                // one thing per drive or adapter names each itself.
                foreach (var it in run())
                {
                    if (it.Id == "") { it.Id = id; it.Title = title; }
                    items.Add(it);
                }
            }
            catch (Exception e)
            {
                // One check that cannot read its source becomes an info item, so the rest still run.
                bool denied = e is UnauthorizedAccessException || e is ManagementException { ErrorCode: ManagementStatus.AccessDenied };
                var it = denied && !IsAdmin ? Locked("this record") : Found("info", "CareDesk could not read this: " + e.Message);
                it.Id = id; it.Title = title;
                items.Add(it);
            }
        }
        items.ForEach(i => i.Group = group);
        return items;
    }

    /// <summary>
    /// What happened since the tray's last look, and what stands now: new blue screens and sudden
    /// switch-offs, account lockouts, drives that warn they will fail and nearly full drives. Each id
    /// names one finding for good, because the tray announces each id only once.
    /// </summary>
    static object Quick(string since)
    {
        // The tray writes the time in this PC's own culture (its calendar and time separator), so it
        // is read back the same way; the event log wants it in the invariant form, in UTC.
        var from = DateTime.ParseExact(since, "yyyy-MM-ddTHH:mm:ss", CultureInfo.CurrentCulture);
        string after = $"TimeCreated[@SystemTime >= '{from.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}.000Z']";
        var found = new List<object>();
        // Each source is read on its own, so one that fails (a missing log, no rights) is skipped and
        // the others are still reported.
        void Read(Action read) { try { read(); } catch { } }
        Read(() =>
        {
            foreach (var e in ReadLog("System", BlueScreen + " and " + after))
                found.Add(new { id = "bsod-" + e.RecordId, summary = $"Windows had a blue screen, recorded at {e.TimeCreated:HH:mm} on {e.TimeCreated:d MMM}. Open CareDesk's crash analysis to see what was involved.", status = "bad" });
        });
        Read(() =>
        {
            foreach (var e in ReadLog("System", PowerLoss + " and " + after).Where(SuddenOff))
                found.Add(new { id = "shutdown-" + e.RecordId, summary = $"The PC switched off without shutting down properly before it started again at {e.TimeCreated:HH:mm} on {e.TimeCreated:d MMM}.", status = "bad" });
        });
        // Only administrators may read the Security log, which records lockouts.
        if (IsAdmin)
            Read(() =>
            {
                foreach (var e in ReadLog("Security", "EventID=4740 and " + after))
                    found.Add(new { id = "lockout-" + e.RecordId, summary = $"The account {Data(e, "TargetUserName")} was locked at {e.TimeCreated:HH:mm} after too many wrong passwords.", status = "warn" });
            });
        Read(() =>
        {
            foreach (var d in ReadWmi(Storage, "SELECT * FROM MSFT_PhysicalDisk").Where(Failing))
                found.Add(new { id = "smart-" + d["DeviceId"], summary = $"The drive {d["FriendlyName"]} warns that it may fail soon. Copy your important files somewhere else today.", status = "bad" });
        });
        Read(() =>
        {
            foreach (var v in DriveInfo.GetDrives().Where(v => v.DriveType == DriveType.Fixed && v.IsReady && FreeStatus(v.AvailableFreeSpace, v.TotalSize) == "bad"))
                found.Add(new { id = "vol-" + v.Name[0], summary = $"Drive {v.Name[..2]} is nearly full: {SizeText(v.AvailableFreeSpace)} of {SizeText(v.TotalSize)} is free (CareDesk warns under 5 GB, or under 5% on a drive smaller than 100 GB).", status = "warn" });
        });
        return found;
    }

    /// <summary>
    /// How full a drive is by its free space: "bad" under 5% of its size or 5 GB, whichever is less;
    /// "warn" under 10% or 20 GB, whichever is less; otherwise "ok". Taking the smaller limit keeps a
    /// large drive with plenty of gigabytes left from being flagged. For example, a 1 TB drive warns
    /// under 20 GB free and is a problem under 5 GB; a 64 GB drive warns under 6.4 GB and is a problem
    /// under 3.2 GB.
    /// </summary>
    public static string FreeStatus(double free, double size) =>
        free < Math.Min(size * 0.05, 5 * Gb) ? "bad" : free < Math.Min(size * 0.10, 20 * Gb) ? "warn" : "ok";

    // ---- Crashes ----

    static HealthItem Crashes()
    {
        var blue = ReadLog("System", BlueScreen + " and " + LastMonth);
        var off = ReadLog("System", PowerLoss + " and " + LastMonth).Where(SuddenOff).ToList();
        var detail = blue.Select(e => $"{When(e)}  Blue screen, stop code {Prop(e, 0).Split(' ')[0]}")
            .Concat(off.Select(e => $"{When(e)}  Started again after switching off without shutting down properly"));
        var latest = blue.Concat(off).Max(e => e.TimeCreated);
        if (blue.Count > 0)
            return Found("bad", $"Windows had {blue.Count} blue screen(s) in the last 30 days, the latest on {blue[0].TimeCreated:d MMMM yyyy}."
                + (off.Count > 0 ? $" It also switched off without shutting down properly {off.Count} time(s)." : ""),
                "Open crash analysis to see which driver was involved, and update that driver from its maker's website. " +
                "Keep Windows up to date. If blue screens continue, run the memory test and check the temperatures.",
                string.Join("\n", detail), latest);
        if (off.Count > 0)
            return Found("warn", $"The PC switched off or restarted without shutting down properly {off.Count} time(s) in the last 30 days, the latest noticed on {off[0].TimeCreated:d MMMM yyyy}.",
                "This happens after a power cut, holding the power button, a flat battery, or the PC freezing. If none of those explains it, " +
                "check the temperatures and have the power supply looked at.",
                string.Join("\n", detail), latest);
        return Found("ok", "No blue screens or sudden switch-offs in the last 30 days.");
    }

    static HealthItem AppCrashes()
    {
        var ev = ReadLog("Application", "((Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Application Hang'] and EventID=1002)) and " + LastMonth);
        if (ev.Count == 0) return Found("ok", "No program crashed or stopped responding in the last 30 days.");
        var top = ev.GroupBy(e => Prop(e, 0), StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ToList();
        // One program failing three times or more in a month is worth a look; the odd crash is not.
        return Found(top[0].Count() >= 3 ? "warn" : "info",
            $"Programs crashed or stopped responding {ev.Count} time(s) in the last 30 days. Most often: " +
            string.Join(", ", top.Take(3).Select(g => $"{g.Key} ({g.Count()})")) + ".",
            "Update the programs named here, or reinstall one that keeps failing. If many different programs crash, " +
            "the cause is more likely Windows, a driver or the memory than the programs themselves.",
            string.Join("\n", ev.Take(20).Select(e => $"{When(e)}  {(e.Id == 1000 ? "Crashed" : "Stopped responding")}: {Prop(e, 0)}")),
            ev[0].TimeCreated);
    }

    static HealthItem HardwareErrors()
    {
        var ev = ReadLog("System", "Provider[@Name='Microsoft-Windows-WHEA-Logger'] and " + LastMonth);
        if (ev.Count == 0) return Found("ok", "Windows recorded no hardware errors in the last 30 days.");
        var detail = string.Join("\n", ev.Take(15).Select(e => $"{When(e)}  {Text(e)}"));
        // Errors and critical events are ones the hardware could not correct; warnings were corrected.
        if (ev.Any(e => e.Level is 1 or 2))
            return Found("bad", $"Windows recorded {ev.Count} hardware error(s) in the last 30 days, some of which it could not correct. The latest was on {ev[0].TimeCreated:d MMMM yyyy}.",
                "Errors the hardware cannot correct often come from overheating, overclocking, or a failing processor, memory or power supply. " +
                "Check the temperatures, undo any overclocking, and run the memory test.", detail, ev[0].TimeCreated);
        return Found("warn", $"Windows recorded {ev.Count} hardware error(s) in the last 30 days that it corrected by itself. The latest was on {ev[0].TimeCreated:d MMMM yyyy}.",
            "Corrected errors are often harmless, but a steady stream of them can be an early sign of a part starting to fail. " +
            "Check the temperatures and install the PC maker's latest BIOS and chipset drivers.", detail, ev[0].TimeCreated);
    }

    static HealthItem MemoryTest()
    {
        // 1101 and 1201 are the memory test's "no errors" results; 1102 and 1202 report errors.
        var e = ReadLog("System", "Provider[@Name='Microsoft-Windows-MemoryDiagnostics-Results'] and (EventID=1101 or EventID=1102 or EventID=1201 or EventID=1202)", 1).FirstOrDefault();
        if (e == null)
            return Found("info", "Windows has no record of a memory test on this PC, or the record has been cleared.",
                "If the PC crashes or freezes, the Windows memory test is a good first step. It restarts the PC and takes about 20 minutes.");
        if (e.Id is 1102 or 1202)
            return Found("bad", $"The Windows memory test on {e.TimeCreated:d MMMM yyyy} found errors in the memory.",
                "Faulty memory causes crashes and can damage files. If the PC has more than one memory module, a repair shop can test " +
                "them one at a time and replace the faulty one. On a laptop with fixed memory, contact its maker.", "", e.TimeCreated);
        return Found("info", $"The last Windows memory test, on {e.TimeCreated:d MMMM yyyy}, found no errors.",
            "Run it again if the PC starts crashing or freezing.");
    }

    // ---- Drives ----

    static HealthItem FailureWarnings()
    {
        if (!IsAdmin) return Locked("the drives' own failure warnings");
        var disks = ReadWmi(@"root\WMI", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
        if (disks.Count == 0)
            return Found("info", "None of the drives report failure warnings this way. Many newer drives report their health differently; each drive's own state is shown below.");
        var failing = disks.Where(d => d["PredictFailure"] is true).ToList();
        return Found(failing.Count > 0 ? "bad" : "ok",
            failing.Count > 0 ? $"{failing.Count} of the drives warn that they expect to fail soon." : $"None of the {disks.Count} drive(s) that report failure warnings expect to fail.",
            "Copy your important files to another drive or to cloud storage today, then replace the drive. A drive that warns about itself can stop working at any time.",
            string.Join("\n", disks.Select(d => $"{d["InstanceName"]}: {(d["PredictFailure"] is true ? "expects to fail" : "no warning")}")));
    }

    static List<HealthItem> DriveHealth()
    {
        var items = new List<HealthItem>();
        foreach (var d in ReadWmi(Storage, "SELECT * FROM MSFT_PhysicalDisk"))
        {
            string id = $"{d["DeviceId"]}";
            int health = Convert.ToInt32(d["HealthStatus"]);
            string kind = Convert.ToInt32(d["MediaType"]) switch { 3 => "hard disk", 4 => "solid-state drive", _ => "drive" };
            var detail = new List<string> { $"Model: {d["FriendlyName"]}", $"Size: {SizeText(Convert.ToDouble(d["Size"]))}" };
            int wear = 0; long uncorrected = 0;
            // The reliability counters (wear, errors, hours) are only given to administrators, and some
            // drives (many USB ones) give none; the drive's health is still reported without them.
            if (IsAdmin)
                try
                {
                    foreach (ManagementObject r in d.GetRelated("MSFT_StorageReliabilityCounter"))
                    {
                        wear = Convert.ToInt32(r["Wear"]);
                        uncorrected = Convert.ToInt64(r["ReadErrorsUncorrected"]) + Convert.ToInt64(r["WriteErrorsUncorrected"]);
                        detail.Add($"Wear: {wear}% of its rated life, power-on hours: {r["PowerOnHours"]}, errors it could not correct: {uncorrected}, temperature: {r["Temperature"]} °C");
                    }
                }
                catch (ManagementException e) { detail.Add("Its reliability counters could not be read: " + e.Message); }
            // Wear counts up to 100% of the drive's rated life; past 80% it is time to plan a replacement.
            string status = Failing(d) || health == 2 || wear >= 100 ? "bad" : health == 1 || wear >= 80 || uncorrected > 0 ? "warn" : "ok";
            string state = Failing(d) ? "expecting to fail" : health switch { 0 => "healthy", 1 => "showing a warning", 2 => "failing", _ => "of unknown health" };
            items.Add(new HealthItem
            {
                Id = "disk" + id,
                Title = $"Drive {id}: {$"{d["FriendlyName"]}".Trim()}",
                Status = status,
                Summary = $"Windows reports this {SizeText(Convert.ToDouble(d["Size"]))} {kind} as {state}."
                    + (wear > 0 ? $" It has used about {wear}% of its rated life." : "")
                    + (uncorrected > 0 ? $" It has had {uncorrected} read or write error(s) it could not correct." : "")
                    + (IsAdmin ? "" : " Its wear and error counters need full access: use Restart with full access at the top of the window."),
                Advice = status == "ok" ? "" : "Copy your important files somewhere else now, then plan to replace this drive. Open drive details to see everything it reports.",
                Detail = string.Join("\n", detail),
            });
        }
        return items;
    }

    static HealthItem DiskErrors()
    {
        // Errors from the disk, file-system and storage drivers, and the classic warnings for a
        // paging error (51) and a read or write that had to be retried (153).
        var ev = ReadLog("System", "((Provider[@Name='disk' or @Name='Ntfs' or @Name='Microsoft-Windows-Ntfs' or @Name='stornvme' or @Name='storahci'] and (Level=1 or Level=2)) " +
            "or (Provider[@Name='disk'] and (EventID=51 or EventID=153))) and " + LastMonth);
        if (ev.Count == 0) return Found("ok", "No disk or file-system errors in the last 30 days.");
        bool errors = ev.Any(e => e.Level is 1 or 2);
        return Found(errors ? "bad" : "warn",
            $"Windows recorded {ev.Count} disk or file-system {(errors ? "error(s)" : "warning(s)")} in the last 30 days, the latest on {ev[0].TimeCreated:d MMMM yyyy}.",
            "Back up your important files first, then run the disk check from Repair tools. If errors keep coming, the drive or its cable may be failing: " +
            "open drive details to see what the drive itself reports.",
            string.Join("\n", ev.Take(15).Select(e => $"{When(e)}  {e.ProviderName} {e.Id}: " + (e.ProviderName is "disk" or "Ntfs" ? e.Id switch
            {
                7 => "a damaged area (bad block) on the drive",
                11 => "the drive's controller reported an error",
                51 => "an error while writing memory out to the drive",
                55 => "damage in the file system",
                153 => "a read or write that had to be retried",
                _ => Text(e),
            } : Text(e)))), ev[0].TimeCreated);
    }

    static List<HealthItem> Volumes() => DriveInfo.GetDrives().Where(v => v.DriveType == DriveType.Fixed && v.IsReady).Select(v =>
    {
        string status = FreeStatus(v.AvailableFreeSpace, v.TotalSize), name = v.Name.TrimEnd('\\');
        var it = Found(status, $"{SizeText(v.AvailableFreeSpace)} of {SizeText(v.TotalSize)} is free ({100.0 * v.AvailableFreeSpace / v.TotalSize:0}%)." + status switch
            {
                "bad" => " That is too little: Windows needs room for updates and its own working files, and slows down or fails to update when a drive is this full.",
                "warn" => " The drive is getting full.",
                _ => "",
            },
            "Use Clean-up to clear temporary files and the Recycle Bin, then look in Disk space for large folders you no longer need, or move photos and videos to another drive.");
        it.Id = "vol" + v.Name[0];
        it.Title = $"Free space on {name}" + (v.VolumeLabel != "" ? $" ({v.VolumeLabel})" : "");
        return it;
    }).ToList();

    // ---- Security ----

    static HealthItem Antivirus()
    {
        // productState packs the state into bits: 0x1000 set means switched on, 0x10 set means its
        // definitions are out of date. For example, 397568 (0x61100) is on and up to date.
        var av = ReadWmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct")
            .Select(a => (Name: $"{a["displayName"]}", State: Convert.ToInt64(a["productState"]))).ToList();
        var detail = string.Join("\n", av.Select(a => $"{a.Name}: {((a.State & 0x1000) != 0 ? "on" : "off")}, {((a.State & 0x10) == 0 ? "up to date" : "out of date")}"));
        var good = av.FirstOrDefault(a => (a.State & 0x1000) != 0 && (a.State & 0x10) == 0);
        if (good.Name != null) return Found("ok", $"{good.Name} is on and up to date.", "", detail);
        var on = av.FirstOrDefault(a => (a.State & 0x1000) != 0);
        if (on.Name != null)
            return Found("warn", $"{on.Name} is on, but its list of known threats is out of date.",
                "Open the antivirus program and let it update, and check that its subscription has not run out.", detail);
        return Found("bad", av.Count == 0 ? "Windows knows of no antivirus program on this PC." : "No antivirus program is switched on.",
            "Without antivirus protection the PC is open to harmful programs. Open Windows Security and switch on Microsoft Defender Antivirus, " +
            "or renew the antivirus program you use.", detail);
    }

    static HealthItem Firewall()
    {
        // Each network profile's setting, where a group policy setting wins over the local one.
        var off = new[] { ("domain", "DomainProfile", "DomainProfile"), ("private", "StandardProfile", "PrivateProfile"), ("public", "PublicProfile", "PublicProfile") }
            .Where(p => (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\WindowsFirewall\" + p.Item3, "EnableFirewall", null) as int?
                ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + p.Item2, "EnableFirewall", null) as int?
                ?? 1) == 0)
            .Select(p => p.Item1).ToList();
        if (off.Count == 0) return Found("ok", "Windows Firewall is on for every kind of network.");
        // Security suites often switch Windows Firewall off and protect the PC with their own.
        var other = new List<string>();
        try { other = ReadWmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM FirewallProduct").Where(f => (Convert.ToInt64(f["productState"]) & 0x1000) != 0).Select(f => $"{f["displayName"]}").ToList(); }
        catch (ManagementException) { }
        string which = string.Join(" and ", off);
        if (other.Count > 0) return Found("ok", $"Windows Firewall is off for {which} networks, but {other[0]} protects the PC instead.");
        // The domain profile only applies on a work network run by an organisation.
        return Found(off.Any(p => p != "domain") ? "bad" : "warn",
            $"Windows Firewall is off for {which} networks, and no other firewall is switched on.",
            "Open Windows Security, choose Firewall and network protection, and switch the firewall on for each network.");
    }

    static HealthItem Uac()
    {
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        const string advice = "Open the UAC setting and move the slider to the second notch from the top, which is Windows' own choice, then restart the PC.";
        if ((Registry.GetValue(key, "EnableLUA", 1) as int? ?? 1) == 0)
            return Found("bad", "User Account Control is switched off, so any program can change Windows without asking first.", advice);
        if ((Registry.GetValue(key, "ConsentPromptBehaviorAdmin", 5) as int? ?? 5) == 0)
            return Found("warn", "User Account Control is set never to ask, so programs can make changes to Windows without asking first.", advice);
        return Found("ok", "User Account Control is on: Windows asks before a program makes changes to the PC.");
    }

    static HealthItem Accounts()
    {
        var users = ReadWmi(Cimv2, "SELECT Name, SID, Disabled, PasswordRequired FROM Win32_UserAccount WHERE LocalAccount=True")
            .Select(u => (Name: $"{u["Name"]}", Guest: $"{u["SID"]}".EndsWith("-501"), On: u["Disabled"] is false, NeedsPassword: u["PasswordRequired"] is true)).ToList();
        var detail = string.Join("\n", users.Select(u => $"{u.Name}: {(u.On ? "switched on" : "switched off")}, {(u.NeedsPassword ? "password required" : "no password required")}"));
        // The Guest account is found by its well-known number (ending -501), so renaming it does not hide it.
        bool guest = users.Any(u => u.Guest && u.On);
        var open = users.Where(u => u.On && !u.Guest && !u.NeedsPassword).Select(u => u.Name).ToList();
        if (!guest && open.Count == 0) return Found("ok", "Every account that can sign in to this PC needs a password.", "", detail);
        return Found(guest ? "bad" : "warn",
            (guest ? "The Guest account is switched on, so anyone can use this PC without a password. " : "")
            + (open.Count > 0 ? $"Windows does not require a password for: {string.Join(", ", open)}. Anyone at the PC may be able to sign in to them." : ""),
            "Give every account a password or PIN in account settings, and remove accounts nobody uses." +
            (guest ? " Switch the Guest account off: on Windows Pro this is in Computer Management, under Local Users and Groups." : ""), detail);
    }

    static HealthItem Tpm()
    {
        if (!IsAdmin) return Locked("the security chip (TPM)");
        var tpm = ReadWmi(@"root\CIMV2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm").FirstOrDefault();
        if (tpm == null)
            return Found("warn", "Windows found no security chip (TPM), or it is switched off in the PC's firmware settings.",
                "Windows 11 and drive encryption need a TPM. Many PCs have one that is switched off: look for TPM, PTT (Intel) or fTPM (AMD) in the firmware (BIOS) settings, or ask the PC's maker.");
        string version = $"{tpm["SpecVersion"]}".Split(',')[0].Trim();
        string detail = $"Maker: {tpm["ManufacturerIdTxt"]}, firmware {tpm["ManufacturerVersion"]}, version {version}";
        if (tpm.InvokeMethod("IsReady", null, null)?["IsReady"] is not true)
            return Found("warn", $"The security chip (TPM {version}) is present but not ready for use.",
                "Open TPM management to see what it needs. Often switching it on in the firmware (BIOS) settings, or a restart, is enough.", detail);
        if (!version.StartsWith("2"))
            return Found("warn", $"The security chip is ready, but it is the older TPM {version}. Windows 11 needs TPM 2.0.",
                "Some PCs can move to TPM 2.0 with a firmware update from their maker. Check the maker's support site for this model.", detail);
        return Found("ok", $"The security chip (TPM {version}) is present and ready.", "", detail);
    }

    static HealthItem Backup()
    {
        // File History keeps its settings in Config1.xml: DPStatus says whether it is on, and Target where it copies to.
        var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\FileHistory\Configuration\Config1.xml");
        if (File.Exists(config))
        {
            var x = XElement.Load(config);
            string Value(string name) => x.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
            if (Value("DPStatus") == "ENABLED" && Value("TargetName") != "")
                return Found("ok", $"File History is on and copies your files to {Value("TargetName")}.");
        }
        // Windows Backup's folder backup moves Desktop, Documents and Pictures into OneDrive.
        string oneDrive = Environment.GetEnvironmentVariable("OneDrive") ?? "";
        var inCloud = new[] { ("Desktop", Environment.SpecialFolder.Desktop), ("Documents", Environment.SpecialFolder.MyDocuments), ("Pictures", Environment.SpecialFolder.MyPictures) }
            .Where(f => oneDrive != "" && Environment.GetFolderPath(f.Item2).StartsWith(oneDrive, StringComparison.OrdinalIgnoreCase)).Select(f => f.Item1).ToList();
        if (inCloud.Count > 0) return Found("ok", $"Your {string.Join(", ", inCloud)} folder(s) are backed up to OneDrive.");
        return Found("warn", "CareDesk found no backup: File History is off and your folders are not backed up to OneDrive. If the drive failed or the PC was lost, your files would be gone.",
            "Open backup settings and turn on folder backup to OneDrive, or connect an external drive and turn on File History in Control Panel. " +
            "If you already use another backup program, mark this as dealt with.");
    }

    // ---- Updates ----

    // Each release's last day of security fixes, from Microsoft's lifecycle pages: for Home and Pro
    // (including Pro Education), then for Enterprise and Education. Builds older than 19044 are long
    // out of support.
    static readonly Dictionary<int, (DateTime Home, DateTime Business)> SupportEnds = new()
    {
        [19044] = (new(2023, 6, 13), new(2024, 6, 11)),   // Windows 10 21H2
        [19045] = (new(2025, 10, 14), new(2025, 10, 14)), // Windows 10 22H2, the last
        [22000] = (new(2023, 10, 10), new(2024, 10, 8)),  // Windows 11 21H2
        [22621] = (new(2024, 10, 8), new(2025, 10, 14)),  // 22H2
        [22631] = (new(2025, 11, 11), new(2026, 11, 10)), // 23H2
        [26100] = (new(2026, 10, 13), new(2027, 10, 12)), // 24H2
        [26200] = (new(2027, 10, 12), new(2028, 10, 10)), // 25H2
    };

    static HealthItem WindowsVersion()
    {
        var os = ReadWmi(Cimv2, "SELECT Caption, BuildNumber FROM Win32_OperatingSystem").First();
        string caption = $"{os["Caption"]}".Replace("Microsoft ", "").Trim();
        int build = int.Parse($"{os["BuildNumber"]}");
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string release = Registry.GetValue(key, "DisplayVersion", "") as string ?? "";
        string name = $"{caption}{(release != "" ? ", version " + release : "")} (build {build}.{Registry.GetValue(key, "UBR", 0)})";
        if (caption.Contains("LTSC") || caption.Contains("LTSB") || caption.Contains("Server"))
            return Found("info", $"This PC runs {name}, an edition with its own, longer support dates.");
        bool business = caption.Contains("Enterprise") || caption.Contains("Education") && !caption.Contains("Pro Education");
        DateTime? ends = build < 19044 ? DateTime.MinValue : SupportEnds.TryGetValue(build, out var d) ? (business ? d.Business : d.Home) : null;
        if (ends == null) return Found("info", $"This PC runs {name}, a release newer than CareDesk's list, so Microsoft supports it.");
        if (ends < DateTime.Today)
            return Found("bad", $"This PC runs {name}. Microsoft " + (ends == DateTime.MinValue ? "no longer sends" : $"stopped sending on {ends:d MMMM yyyy}") + " the security fixes that protect it."
                + (build < 22000 ? " Only PCs in Microsoft's paid Extended Security Updates programme still get them." : ""),
                build < 22000
                    ? "Upgrade to Windows 11 from Windows Update if this PC can run it; Windows Update says whether it can. If it cannot, plan to replace the PC. Until then it gets no protection against newly found security holes."
                    : "Install the newest version of Windows 11 from Windows Update; it is free. Until then the PC gets no protection against newly found security holes.");
        return Found((ends.Value - DateTime.Today).TotalDays < 90 ? "warn" : "ok", $"This PC runs {name}. Microsoft supports it until {ends:d MMMM yyyy}.",
            "Install the newer version of Windows from Windows Update before then; it is free.");
    }

    static HealthItem LastUpdate()
    {
        // Windows lists its installed updates with the date as month/day/year, whatever the PC's language.
        var fixes = ReadWmi(Cimv2, "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering")
            .Select(q => (Id: $"{q["HotFixID"]}", Ok: DateTime.TryParse($"{q["InstalledOn"]}", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t), When: t))
            .Where(q => q.Ok).OrderByDescending(q => q.When).ToList();
        // The monthly cumulative update is also recorded when Windows Update installs it.
        var monthly = ReadLog("System", "Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and EventID=19", 200)
            .FirstOrDefault(e => Data(e, "updateTitle").Contains("Cumulative Update"))?.TimeCreated;
        DateTime? last = fixes.Count > 0 && (monthly == null || fixes[0].When > monthly) ? fixes[0].When : monthly;
        if (last == null) return Found("info", "CareDesk could not find when Windows last installed an update.");
        int days = (int)(DateTime.Today - last.Value.Date).TotalDays;
        // Windows releases security updates every month, so more than 40 days means one was missed.
        return Found(days > 90 ? "bad" : days > 40 ? "warn" : "ok", $"Windows last installed an update on {last:d MMMM yyyy}, {days} day(s) ago.",
            "Windows normally installs its security updates every month. Open Windows Update and choose Check for updates. If updates keep failing, restart the PC and try again.",
            string.Join("\n", fixes.Take(6).Select(q => $"{q.When:d MMM yyyy}  {q.Id}")));
    }

    static HealthItem FailedUpdates()
    {
        const string client = "Provider[@Name='Microsoft-Windows-WindowsUpdateClient']";
        var installed = ReadLog("System", $"{client} and EventID=19 and " + LastMonth).Select(e => (Title: Data(e, "updateTitle"), e.TimeCreated)).ToList();
        // An update that failed and then installed later is no longer a problem.
        var open = ReadLog("System", $"{client} and EventID=20 and " + LastMonth)
            .Select(e => (Title: Data(e, "updateTitle"), Code: Data(e, "errorCode"), e.TimeCreated))
            .Where(f => !installed.Any(i => i.Title == f.Title && i.TimeCreated > f.TimeCreated)).ToList();
        if (open.Count == 0) return Found("ok", "No update has failed to install in the last 30 days without installing since.");
        return Found("warn", $"{open.Select(f => f.Title).Distinct().Count()} update(s) failed to install in the last 30 days and have not installed since.",
            "Open Windows Update and choose Check for updates to try again. If an update keeps failing, restart the PC, make sure the drive has free space, and run the Windows repairs from Repair tools.",
            string.Join("\n", open.Take(15).Select(f => $"{f.TimeCreated:d MMM yyyy HH:mm}  {f.Title} (error {f.Code})")), open[0].TimeCreated);
    }

    static HealthItem RestartPending()
    {
        bool Exists(string path) { using var k = Registry.LocalMachine.OpenSubKey(path); return k != null; }
        if (Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") ||
            Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            return Found("warn", "Windows has installed updates that only finish when the PC restarts.",
                "Save your work and restart the PC (Start, Power, Restart) so the updates can finish. Shutting down and starting again is not always enough.");
        return Found("ok", "No updates are waiting for a restart.");
    }

    // ---- System ----

    static HealthItem Memory()
    {
        var os = ReadWmi(Cimv2, "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").First();
        // Windows gives these two in kilobytes.
        double total = Convert.ToDouble(os["TotalVisibleMemorySize"]) * 1024, used = total - Convert.ToDouble(os["FreePhysicalMemory"]) * 1024;
        var modules = ReadWmi(Cimv2, "SELECT Capacity, Speed, Manufacturer, PartNumber, DeviceLocator FROM Win32_PhysicalMemory");
        double installed = modules.Sum(m => Convert.ToDouble(m["Capacity"]));
        // Virtual machines often list no memory modules; what Windows can use is then the best figure.
        if (installed == 0) installed = total;
        double pct = 100 * used / total;
        bool little = installed < 4 * Gb, full = pct >= 90;
        return Found(little || full ? "warn" : "ok",
            $"{SizeText(installed)} of memory is installed" + (modules.Count > 0 ? $" in {modules.Count} module(s)" : "") + $". Right now {SizeText(used)} ({pct:0}%) is in use.",
            (full ? "Memory is almost full, which slows the PC down. Close programs you are not using, and stop ones you do not need from starting with Windows. " : "")
            + (little ? "Less than 4 GB is too little for Windows today, so the PC will often be slow. Adding memory is usually the best upgrade for it." : "If memory is often this full, adding more would speed the PC up."),
            string.Join("\n", modules.Select(m => $"{m["DeviceLocator"]}: {SizeText(Convert.ToDouble(m["Capacity"]))}, {m["Speed"]} MHz, {m["Manufacturer"]} {m["PartNumber"]}".Trim())));
    }

    static List<HealthItem> Graphics()
    {
        var gpus = ReadWmi(Cimv2, "SELECT Name, DriverVersion, DriverDate, ConfigManagerErrorCode, PNPDeviceID FROM Win32_VideoController");
        var resets = ReadLog("System", "Provider[@Name='Display'] and EventID=4101 and " + LastMonth).Select(e => (e.TimeCreated, Text: Text(e))).ToList();
        // A reset names the driver that stopped responding (nvlddmkm, amdkmdag, igfx...), which is the
        // adapter's service in Device Manager. A reset naming none of them counts for every adapter.
        var services = gpus.Select(g => $"{ReadWmi(Cimv2, $"SELECT Service FROM Win32_PnPEntity WHERE DeviceID='{$"{g["PNPDeviceID"]}".Replace(@"\", @"\\").Replace("'", @"\'")}'").FirstOrDefault()?["Service"]}").ToList();
        bool Names(string text, string service) => service != "" && text.Contains(service, StringComparison.OrdinalIgnoreCase);
        var items = new List<HealthItem>();
        for (int i = 0; i < gpus.Count; i++)
        {
            var g = gpus[i];
            string name = $"{g["Name"]}";
            int code = Convert.ToInt32(g["ConfigManagerErrorCode"]);
            var mine = resets.Where(r => Names(r.Text, services[i]) || !services.Any(s => Names(r.Text, s))).ToList();
            bool basic = name.Contains("Basic Display") || name.Contains("Basic Render");
            string date = g["DriverDate"] is string s && s != "" ? $", dated {ManagementDateTimeConverter.ToDateTime(s):d MMMM yyyy}" : "";
            var it = Found(code != 0 ? "bad" : basic || mine.Count > 0 ? "warn" : "ok",
                $"Driver version {g["DriverVersion"]}{date}."
                + (code != 0 ? $" Windows reports that this adapter {Problem(code)}." : "")
                + (basic ? " Windows is using its own basic driver, so the screen is slower and may not reach its full resolution." : "")
                + (mine.Count > 0 ? $" Windows had to restart its driver {mine.Count} time(s) in the last 30 days, the latest on {mine[0].TimeCreated:d MMMM yyyy}; the screen goes black for a moment when that happens." : ""),
                "Install the latest graphics driver from the maker of the graphics chip (NVIDIA, AMD or Intel) or of the PC. If the screen still goes black, check the temperatures.",
                string.Join("\n", mine.Take(10).Select(r => $"{r.TimeCreated:d MMM yyyy HH:mm}  {r.Text}")), mine.FirstOrDefault().TimeCreated);
            it.Id = "gpu" + i;
            it.Title = name;
            items.Add(it);
        }
        return items;
    }

    static HealthItem Devices()
    {
        var devices = ReadWmi(Cimv2, "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0")
            .Select(d => (Name: d["Name"] as string ?? "Unknown device", Code: Convert.ToInt32(d["ConfigManagerErrorCode"]))).ToList();
        // Code 22 is a device switched off on purpose and 45 one that is not plugged in: neither is a fault.
        var faulty = devices.Where(d => d.Code is not (22 or 45)).ToList();
        var detail = string.Join("\n", devices.Select(d => $"{d.Name}: {Problem(d.Code)} (code {d.Code})"));
        if (faulty.Count == 0) return Found("ok", "Windows reports no problems with the PC's devices.", "", detail);
        return Found("warn", $"Windows reports a problem with {faulty.Count} device(s), for example {faulty[0].Name}, which {Problem(faulty[0].Code)}.",
            "Open Device Manager: devices with a problem have a yellow mark. Installing the driver from the maker of the device or the PC usually fixes it. A device you no longer use can be ignored.", detail);
    }

    static HealthItem SystemLog()
    {
        // Windows logs some errors all the time; about 20 a day or more over a week is more than usual.
        var ev = ReadLog("System", "(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 604800000]", 3000);
        int critical = ev.Count(e => e.Level == 1);
        var detail = string.Join("\n", ev.GroupBy(e => e.ProviderName).OrderByDescending(g => g.Count()).Take(8)
            .Select(g => $"{g.Key}: {g.Count()}, the latest on {g.First().TimeCreated:d MMM HH:mm}"));
        bool many = ev.Count > 150;
        return Found(many ? "warn" : "ok",
            $"The System log recorded {critical} critical event(s) and {ev.Count - critical} error(s) in the last 7 days, which is {(many ? "more than usual" : "normal for Windows")}.",
            "The sources that logged most are listed in the details. The other findings here (crashes, drive errors, device problems) are the ones that matter most; Event Viewer shows the full messages.",
            detail, ev.FirstOrDefault()?.TimeCreated);
    }

    static HealthItem Bios()
    {
        var pc = ReadWmi(Cimv2, "SELECT Manufacturer, Model FROM Win32_ComputerSystem").First();
        var bios = ReadWmi(Cimv2, "SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").First();
        string date = bios["ReleaseDate"] is string s && s != "" ? $" from {ManagementDateTimeConverter.ToDateTime(s):d MMMM yyyy}" : "";
        // The window takes the text before ", BIOS version" as the model to search for.
        return Found("info", $"{$"{pc["Manufacturer"]}".Trim()} {$"{pc["Model"]}".Trim()}, BIOS version {$"{bios["SMBIOSBIOSVersion"]}".Trim()}{date}.",
            "Makers fix faults and security holes with BIOS updates. Look up this model on its maker's support site and compare the newest BIOS version with this one. " +
            "Install one only from the maker, with a laptop plugged in, and never switch off during the update.");
    }

    // ---- Helpers ----

    /// <summary>A finding; the advice is kept unless all is well, and the time only when it is a problem or a thing to check.</summary>
    static HealthItem Found(string status, string summary, string advice = "", string detail = "", DateTime? latest = null) => new()
    {
        Status = status,
        Summary = summary,
        Advice = status == "ok" ? "" : advice,
        Detail = detail,
        Latest = status is "bad" or "warn" && latest != null ? latest.Value.ToString("o") : "",
    };

    static HealthItem Locked(string what) =>
        Found("info", $"Windows only lets administrators read {what}, so this check needs full access: use Restart with full access at the top of the window.");

    /// <summary>Up to max events of a log matching a filter on their System part, newest first.</summary>
    static List<EventRecord> ReadLog(string log, string filter, int max = 500)
    {
        var list = new List<EventRecord>();
        using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, $"*[System[{filter}]]") { ReverseDirection = true });
        while (list.Count < max && reader.ReadEvent() is { } e) list.Add(e);
        return list;
    }

    static List<ManagementObject> ReadWmi(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        return searcher.Get().Cast<ManagementObject>().ToList();
    }

    /// <summary>An event's value by its place, for events whose values have no names.</summary>
    static string Prop(EventRecord e, int i) => i < e.Properties.Count ? $"{e.Properties[i].Value}" : "";

    /// <summary>An event's value by its name, such as "updateTitle", or "" when it has none.</summary>
    static string Data(EventRecord e, string name) =>
        XElement.Parse(e.ToXml()).Descendants().FirstOrDefault(d => d.Name.LocalName == "Data" && (string)d.Attribute("Name") == name)?.Value ?? "";

    /// <summary>The first line of an event's message, or its values when Windows has no message for it.</summary>
    static string Text(EventRecord e)
    {
        try { var s = e.FormatDescription(); if (!string.IsNullOrWhiteSpace(s)) return s.Split('\n')[0].Trim(); }
        catch (EventLogException) { }
        return string.Join(" ", e.Properties.Select(p => p.Value));
    }

    static string When(EventRecord e) => $"{e.TimeCreated:d MMM yyyy HH:mm}";

    // A blue screen is also logged as an unexpected shutdown, with its stop code. Only those without
    // one are sudden switch-offs, so one crash is not counted twice.
    static bool SuddenOff(EventRecord e) => Data(e, "BugcheckCode") is "" or "0";

    // HealthStatus 2 is "unhealthy"; OperationalStatus 5 is "predictive failure".
    static bool Failing(ManagementObject d) => Convert.ToInt32(d["HealthStatus"]) == 2 || d["OperationalStatus"] is ushort[] s && s.Contains((ushort)5);

    /// <summary>What a Device Manager problem code means, in words that follow "the device...".</summary>
    static string Problem(int code) => code switch
    {
        10 => "could not start",
        14 => "needs the PC to restart",
        18 or 28 or 39 => "has no working driver",
        22 => "is switched off",
        24 => "is missing or not working",
        31 or 37 => "has a driver that would not load",
        43 => "was stopped because it reported a problem",
        45 => "is not plugged in",
        52 => "has a driver Windows could not verify",
        _ => "has a problem",
    };
}
