using System.Diagnostics;
using System.IO;

namespace CareDesk;

/// <summary>Starts another copy of CareDesk, for example after Settings changes the colour scheme.</summary>
public static class Launcher
{
    public static void RunCareDesk(string root, string args) =>
        Process.Start(new ProcessStartInfo(Path.Combine(root, "CareDesk.exe"), args) { UseShellExecute = false });
}
