namespace CareDesk;

// Placeholder until the issue "Machine readings" lands.
public record SensorReading(string Device, string Name, string Kind, double Value);

public static class Sensors
{
    public static string Error = "";
    public static List<SensorReading> Read() => throw new NotImplementedException();
    public static double? CpuTemp(List<SensorReading> readings) => throw new NotImplementedException();
    public static double? GpuTemp(List<SensorReading> readings) => throw new NotImplementedException();
}
