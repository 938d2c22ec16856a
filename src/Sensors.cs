using System.Management;

namespace CareDesk;

/// <summary>One sensor: the part it belongs to, its own name, its Kind ("CPU", "GPU", "Drive" or "Fan") and its Value in °C, or rpm for a fan.</summary>
public record SensorReading(string Device, string Name, string Kind, double Value);

/// <summary>
/// Temperatures and fan speeds for Home's processor gauge, the health check and the toolbox, from
/// what Windows itself exposes through WMI. Windows has no standard source for a graphics chip's
/// temperature, so no "GPU" reading is made and GpuTemp stays null.
/// </summary>
public static class Sensors
{
    /// <summary>Why the last Read found nothing, as a sentence to show; empty when it found something.</summary>
    public static string Error = "";

    /// <summary>Every reading Windows offers right now: thermal zones, drives and fans. Empty, with Error set, when there are none.</summary>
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

    static IEnumerable<ManagementObject> Get(string scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, query);
        using var found = searcher.Get();
        foreach (ManagementObject o in found) yield return o;
    }
}
