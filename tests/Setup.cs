using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CareDesk;
using Xunit;

// The tests change the process's home folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CareDesk.Tests;

static class Setup
{
    /// <summary>
    /// Runs before any test: CareDesk's own files go to a fresh folder rather than the real home,
    /// and winsqlite3.dll, Windows' own build of SQLite, is mapped to this machine's libsqlite3.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        NewHome();
        NativeLibrary.SetDllImportResolver(typeof(Privacy).Assembly, (name, assembly, path) =>
            name == "winsqlite3.dll" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
    }

    /// <summary>Points the home folder and the local and roaming app data folders at a new empty folder, and returns it.</summary>
    internal static string NewHome()
    {
        var home = Directory.CreateTempSubdirectory("caredesk-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // .NET gives an empty path for a special folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "roaming")).FullName);
        return home;
    }
}
