namespace CareDesk;

// Placeholder until the issue "Machine readings" lands.
public record Usage(double Percent, double Free, double Total);

public static class Vitals
{
    public static double Cpu() => throw new NotImplementedException();
    public static Usage Memory() => throw new NotImplementedException();
    public static Usage Disk() => throw new NotImplementedException();
    public static string SystemDrive => throw new NotImplementedException();
    public static TimeSpan Uptime => throw new NotImplementedException();
}
