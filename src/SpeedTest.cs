namespace CareDesk;

// Placeholder until the issue "Machine readings" lands.
public class SpeedResult
{
    public double DownMbps, UpMbps, PingMs;
    public string? Error;
}

public static class SpeedTest
{
    public static Task<SpeedResult> Run(Action<string> progress, CancellationToken token) => throw new NotImplementedException();
}
