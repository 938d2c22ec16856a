namespace CareDesk;

// Placeholder until the issue "Engine: health checks and the tray's quick check" lands.
public partial class Engine
{
    static List<HealthItem> Checks(string group) => throw new NotImplementedException();
    static object Quick(string since) => throw new NotImplementedException();
}
