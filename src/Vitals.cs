using System.IO;
using System.Runtime.InteropServices;

namespace CareDesk;

/// <summary>How much of something is in use: Percent from 0 to 100, Free and Total in bytes.</summary>
public record Usage(double Percent, double Free, double Total);

/// <summary>
/// The live figures on Home and in the clean-up reports, read straight from Windows: how busy the
/// processor is, how full the memory and the system drive are, and how long Windows has been running.
/// </summary>
public static class Vitals
{
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    // The processor times at the previous call, in 100-nanosecond units summed over all cores.
    static long lastIdle, lastKernel, lastUser;

    /// <summary>How busy the processor has been since the previous call, 0 to 100 across all cores. The first call only sets the start and returns 0.</summary>
    public static double Cpu()
    {
        if (!GetSystemTimes(out long idle, out long kernel, out long user)) return 0;
        bool first = lastKernel == 0;
        // Kernel time includes idle time, so kernel plus user is all the time that passed. For
        // example, 1.5 seconds on 4 cores is 6 seconds in all; 4.5 of them idle makes 25 %.
        double total = kernel - lastKernel + user - lastUser, spare = idle - lastIdle;
        (lastIdle, lastKernel, lastUser) = (idle, kernel, user);
        return first || total <= 0 ? 0 : Math.Clamp(100 * (total - spare) / total, 0, 100);
    }

    /// <summary>The memory in use, and how much of it is free, from Windows' own count.</summary>
    public static Usage Memory()
    {
        var m = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        GlobalMemoryStatusEx(ref m);
        return new Usage(100.0 * (m.TotalPhys - m.AvailPhys) / m.TotalPhys, m.AvailPhys, m.TotalPhys);
    }

    /// <summary>How full the system drive is. Free is the space this account may still use.</summary>
    public static Usage Disk()
    {
        var d = new DriveInfo(SystemDrive);
        return new Usage(100.0 * (d.TotalSize - d.AvailableFreeSpace) / d.TotalSize, d.AvailableFreeSpace, d.TotalSize);
    }

    /// <summary>The drive Windows is on, with its backslash, for example "C:\".</summary>
    public static string SystemDrive => Path.GetPathRoot(Environment.SystemDirectory) ?? Environment.GetEnvironmentVariable("SystemDrive") + "\\";

    /// <summary>How long since Windows started.</summary>
    public static TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount64);
}
