using System.Management;
using System.Runtime.InteropServices;

namespace CareDesk;

/// <summary>One sensor: the part it belongs to, its own name, its Kind ("CPU", "GPU", "Drive" or "Fan") and its Value in °C, or rpm for a fan.</summary>
public record SensorReading(string Device, string Name, string Kind, double Value);

/// <summary>
/// Temperatures and fan speeds for Home's processor gauge, the health check and the toolbox, from
/// what Windows itself exposes: WMI, and for the graphics chip the adapter performance data that
/// graphics drivers give Windows (Windows 10 1803 and later; Task Manager shows the same figure).
/// </summary>
public static class Sensors
{
    /// <summary>Why the last Read found nothing, as a sentence to show; empty when it found something.</summary>
    public static string Error = "";

    /// <summary>Every reading Windows offers right now: thermal zones, drives, fans and graphics chips. Empty, with Error set, when there are none.</summary>
    public static List<SensorReading> Read()
    {
        var list = new List<SensorReading>();
        // Each source is read on its own: many PCs lack one or more of them, and a missing class
        // or refused access only means that source gives no readings.
        Try(() =>
        {
            foreach (var z in Get(@"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
            {
                // Tenths of a kelvin: for example, 3132 is 313.2 K, which is 40.05 °C. A zone that
                // reports 0 °C (2732) or less has no real reading.
                double c = Convert.ToDouble(z["CurrentTemperature"]) / 10 - 273.15;
                if (c > 1) list.Add(new("Processor and board", "Thermal zone " + z["InstanceName"]?.ToString()?.Split('\\')[^1], "CPU", c));
            }
        });
        Try(() =>
        {
            foreach (var d in Get(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
                // A drive that keeps no reliability counters (many USB drives) does not hide the others.
                Try(() =>
                {
                    foreach (ManagementObject r in d.GetRelated("MSFT_StorageReliabilityCounter"))
                    {
                        // A drive that does not report its temperature gives 0.
                        double c = Convert.ToDouble(r["Temperature"]);
                        if (c > 0) list.Add(new(d["FriendlyName"]?.ToString() ?? "Drive", "Drive temperature", "Drive", c));
                    }
                });
        });
        Try(() =>
        {
            foreach (var f in Get(@"root\CIMV2", "SELECT Name, DeviceID, DesiredSpeed FROM Win32_Fan"))
            {
                // Most PCs leave DesiredSpeed empty; only a real figure is a reading.
                double rpm = Convert.ToDouble(f["DesiredSpeed"]);
                if (rpm > 0) list.Add(new("Fan", f["Name"]?.ToString() ?? f["DeviceID"]?.ToString() ?? "Fan", "Fan", rpm));
            }
        });
        Try(() =>
        {
            // Asked with no list, Windows answers how long the list must be; asked again, it fills
            // the list and opens each adapter for this process, which closes it again.
            var found = new AdapterList();
            if (D3DKMTEnumAdapters2(ref found) != 0) return;
            var adapters = new AdapterInfo[found.Count];
            var pinned = GCHandle.Alloc(adapters, GCHandleType.Pinned);
            found.Adapters = pinned.AddrOfPinnedObject();
            int status = D3DKMTEnumAdapters2(ref found);
            pinned.Free();
            if (status != 0) return;
            var perf = new AdapterPerfData[1];
            pinned = GCHandle.Alloc(perf, GCHandleType.Pinned);
            try
            {
                foreach (var a in adapters.Take((int)found.Count))
                    try
                    {
                        // An adapter that does not answer (the basic display driver, a remote
                        // session) gives no reading.
                        perf[0] = default;
                        var query = new AdapterQuery { Adapter = a.Adapter, Type = 62, Data = pinned.AddrOfPinnedObject(), Size = Marshal.SizeOf<AdapterPerfData>() };
                        if (D3DKMTQueryAdapterInfo(ref query) != 0) continue;
                        // Tenths of a degree Celsius: for example, 652 is 65.2 °C. A driver that gives no
                        // temperature or fan speed reports 0.
                        if (perf[0].Temperature > 0) list.Add(new("Graphics", "Graphics chip temperature", "GPU", perf[0].Temperature / 10.0));
                        if (perf[0].FanRPM > 0) list.Add(new("Graphics", "Graphics card fan", "Fan", perf[0].FanRPM));
                    }
                    finally { var close = a.Adapter; D3DKMTCloseAdapter(ref close); }
            }
            finally { pinned.Free(); }
        });
        Error = list.Count > 0 ? ""
            : !Engine.IsAdmin ? "Reading the temperature sensors needs full access: use Restart with full access at the top of the window."
            : "This PC does not report its temperatures or fan speeds to Windows, so there is nothing to show.";
        return list;
    }

    /// <summary>The hottest processor reading, or null when there is none.</summary>
    public static double? CpuTemp(List<SensorReading> readings) => Hottest(readings, "CPU");

    /// <summary>The hottest graphics reading, or null when there is none.</summary>
    public static double? GpuTemp(List<SensorReading> readings) => Hottest(readings, "GPU");

    static double? Hottest(List<SensorReading> readings, string kind) => readings.Where(r => r.Kind == kind).Max(r => (double?)r.Value);

    static void Try(Action read) { try { read(); } catch { } }

    // Windows' display kernel calls (gdi32.dll) and their structures, as d3dkmthk.h lays them out.
    [StructLayout(LayoutKind.Sequential)] struct AdapterList { public uint Count; public IntPtr Adapters; }
    [StructLayout(LayoutKind.Sequential)] struct AdapterInfo { public uint Adapter, LuidLow; public int LuidHigh; public uint Sources; public int PreciseRegionsPreferred; }
    [StructLayout(LayoutKind.Sequential)] struct AdapterQuery { public uint Adapter; public int Type; public IntPtr Data; public int Size; }
    // 64 bytes: the index is padded to 8 before the five 8-byte values, and the whole to a multiple of 8.
    [StructLayout(LayoutKind.Sequential)]
    struct AdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PCIEBandwidth;
        public uint FanRPM, Power, Temperature;
        public byte PowerStateOverride;
    }

    [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters2(ref AdapterList list);
    [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref AdapterQuery query);
    // D3DKMT_CLOSEADAPTER holds the adapter's handle alone.
    [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref uint adapter);

    static IEnumerable<ManagementObject> Get(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var found = searcher.Get();
        foreach (ManagementObject o in found) yield return o;
    }
}
