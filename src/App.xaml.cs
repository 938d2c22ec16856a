/*
 * Starts the app and picks a path from the command-line arguments: a one-shot weekly background
 * check, the sign-in tray monitor, an elevated relaunch, or the main window. Crash handlers,
 * code-page encodings and the theme are set up first, so every path has them. The screenshot and
 * live-test arguments are read before the mode checks because they also keep this process from
 * relaunching elevated.
 */
using System.Text;
using System.Windows;

namespace CareDesk;

public partial class App : Application
{
    public const string WeeklyTask = "CareDesk Weekly Check";
    public const string TrayTask = "CareDesk Monitor";

    public static string ExePath => Environment.ProcessPath!;     // single-file safe

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking the exception handled keeps the UI running after it is logged and shown. Any
        // error while showing the dialog is swallowed, so the handler itself cannot throw.
        DispatcherUnhandledException += (_, ev) =>
        {
            Log.Write("ERROR: " + ev.Exception);
            try { Dialog.Info(MainWindow, "CareDesk hit a problem",
                "Something went wrong. The details have been written to the activity log.",
                [ev.Exception.Message]); } catch { }
            ev.Handled = true;
        };
        // This handler only logs; an exception off the dispatcher thread still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => Log.Write("FATAL: " + ev.ExceptionObject);

        // Makes legacy code-page encodings available through Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Theme.Apply();
        var args = e.Args;
        string? shot = null;
        // The loop stops one short, so a trailing --shot with no value is ignored, and a later
        // --shot wins.
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--shot") shot = args[i + 1];

        string? liveTest = null, liveDest = null;
        for (int i = 0; i < args.Length - 2; i++)
            if (args[i] == "--live-test") { liveTest = args[i + 1]; liveDest = args[i + 2]; }   // <exe> --live-test <test> <destination>

        if (args.Contains("--background-check"))            // the weekly scheduled run
        {
            // No window is opened here, so only the explicit Shutdown calls end the process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await Background.WeeklyCheck();
            Shutdown();
            return;
        }
        if (args.Contains("--tray"))                        // runs at sign-in
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!Background.StartTray()) Shutdown();
            return;
        }
        // Screenshot, live-test and --noelevate runs stay in this process; only a started elevated
        // copy ends this one, and it is handed --run-health when this one was asked for it.
        if (!Engine.IsAdmin && !args.Contains("--noelevate") && shot == null && liveTest == null
            && RelaunchElevated(args.Contains("--run-health") ? "--run-health" : ""))
        {
            Shutdown();
            return;
        }
        var w = new MainWindow(shot, args.Contains("--run-health"), liveTest, liveDest);
        MainWindow = w;
        w.Show();
    }

    public static bool RelaunchElevated(string arguments = "")
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExePath, arguments)
            {
                UseShellExecute = true, Verb = "runas"
            });
            return true;
        }
        catch { return false; }   // user refused the prompt; carry on with limited rights
    }
}
