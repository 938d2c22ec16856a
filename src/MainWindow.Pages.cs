/*
 * Each Build method makes a page with Page, fills its body in display order and keeps the controls
 * that later code writes into in fields. The Toolbox's buttons share one status line and one
 * output area. ShowTable fills that area with a loading line and then with an engine table. On the
 * Repair tools page each card's button calls RunTool, which checks rights and the shared console,
 * asks for confirmation and may first call RestorePoint. It then either hands the steps to Windows
 * or runs them one by one in repairConsole, stopping at the first nonzero exit code. RunPrivileged
 * uses the same console for single steps.
 */
using System.Diagnostics;

namespace CareDesk;

/// <summary>The Health check, Toolbox and Repair tools pages, and the repair steps and restore point other pages use.</summary>
public partial class MainWindow
{
    FrameworkElement BuildHealth()
    {
        // The button is kept in healthBtn and also passed to Page, which places it with the page's
        // title; "Checking..." is its busy text while RunHealth runs.
        healthBtn = ABtn("Run health check", "Primary", "Checking...", RunHealth);
        var page = Page("Health check", "Reads Windows' own records of crashes, drives, security, updates and hardware, and explains anything that needs attention. It changes nothing.", out var body, healthBtn);
        healthScroll = page;
        healthStatus = Ui.T("", 13, "Muted");
        healthStatus.Margin = new Thickness(2, 0, 0, 10);
        // The body's children are added in display order: status line, summary, history, then the
        // detailed results.
        body.Children.Add(healthStatus);
        healthSummary = new WrapPanel();
        body.Children.Add(healthSummary);
        historyHost = new StackPanel();
        body.Children.Add(historyHost);
        healthBody = new StackPanel();
        body.Children.Add(healthBody);
        // healthBody, the last container, starts with this placeholder so the page is not blank
        // before the first check.
        healthBody.Children.Add(Empty("Press Run health check. It takes a minute or two, and only reads."));
        return page;
    }

    FrameworkElement BuildToolbox()
    {
        var page = Page("Toolbox", "Tools for a closer look at the PC. They only read, apart from the health report, which is saved to your Documents folder.", out var body);
        // Each entry pairs a label with the busy text and the action its button runs; Drive
        // details needs arguments, so a lambda wraps ShowTable to fit Func<Task>.
        var tools = new (string title, string busy, Func<Task> act)[]
        {
            ("Crash analysis", "Reading...", CrashAnalysis),
            ("Temperatures and fans", "Reading...", ShowSensors),
            ("Internet speed test", "Testing...", RunSpeedTest),
            ("Drive details", "Reading...", () => ShowTable("smart", "Drive details")),
            ("Activity log", "Reading...", ShowLog),
            ("Save a health report", "Saving...", SaveReport),
        };
        var row = new WrapPanel();
        foreach (var (title, busyText, act) in tools)
        {
            var b = ABtn(title, "Ghost", busyText, act);
            // The right and bottom margins keep a gap between buttons when the WrapPanel moves
            // them onto a new row.
            b.Margin = new Thickness(0, 0, 10, 10);
            row.Children.Add(b);
        }
        body.Children.Add(Ui.Card(row, 20));
        // toolboxStatus and toolboxHost are shared by every toolbox tool; ShowTable clears both
        // before it writes, so its table replaces whatever they held.
        toolboxStatus = Ui.T("", 13, "Muted");
        toolboxStatus.Margin = new Thickness(2, 0, 0, 10);
        body.Children.Add(toolboxStatus);
        toolboxHost = new StackPanel();
        body.Children.Add(toolboxHost);
        return page;
    }

    /// <summary>An engine table shown in the toolbox.</summary>
    async Task ShowTable(string cmd, string title)
    {
        // The status is emptied first, so a message left by an earlier tool does not sit above the
        // new table.
        toolboxStatus.Text = "";
        toolboxHost.Children.Clear();
        toolboxHost.Children.Add(Ui.Loading("Reading " + title.ToLower() + "..."));
        // For Drive details this asks the engine for "smart" with the title "Drive details", and
        // the loading line reads "Reading drive details...".
        var t = await eng.Table(cmd, title);
        // The loading line is removed before the table is added, so only the table remains.
        toolboxHost.Children.Clear();
        toolboxHost.Children.Add(TableView(t));
    }

    FrameworkElement BuildRepair()
    {
        // Each quick fix restarts a Windows service or runs a standard Windows command. PowerShell
        // stops at the first error and then ends with code 1, so a failed restart is reported.
        static ToolStep ServiceStep(string title, string services) =>
            new(title, "powershell.exe", "-NoProfile -Command \"$ErrorActionPreference = 'Stop'; " + services + "\"");
        // For example, a system drive of "C:\" becomes "C:", so the disk check runs "chkdsk.exe C:
        // /scan" and its text says "drive C:".
        string drive = Vitals.SystemDrive.TrimEnd('\\');
        // The order matters: the first six entries (printer to Store) are the quick fixes and
        // index 6, Disk check, starts the Repairs heading. The Store reset and the memory test
        // have Launch set, so they are started through Windows and not in the console. Only the
        // last three repairs offer a restore point.
        allTools = new[]
        {
            new Tool("A stuck printer", "Restarts the print spooler and clears the print jobs stuck in its queue. Anything waiting to print has to be sent again.", "Under a minute",
                new[] { ServiceStep("Restart the print spooler and clear its queue", "Stop-Service -Name Spooler -Force; Remove-Item (Join-Path $env:SystemRoot 'System32\\spool\\PRINTERS\\*') -Force -ErrorAction SilentlyContinue; Start-Service -Name Spooler") }),
            new Tool("No sound", "Restarts Windows' audio services, which fixes sound that has stopped for no clear reason.", "Under a minute",
                new[] { ServiceStep("Restart the audio services", "Restart-Service -Name AudioEndpointBuilder -Force; Start-Service -Name Audiosrv") }),
            new Tool("A search box that finds nothing", "Restarts Windows Search, the service behind the Start menu's and File Explorer's search.", "Under a minute",
                new[] { ServiceStep("Restart Windows Search", "Restart-Service -Name WSearch -Force") }),
            new Tool("A wrong clock", "Makes sure the Windows Time service is running, then sets the clock from the internet.", "Under a minute",
                new[] { ServiceStep("Start the Windows Time service", "Start-Service -Name W32Time"), new ToolStep("Set the clock from the internet", "w32tm.exe", "/resync /force") }),
            new Tool("A dropped network connection", "Clears the list of remembered web addresses and asks the router for a fresh connection. The network drops for a few seconds.", "Under a minute",
                new[] { new ToolStep("Clear the remembered web addresses", "ipconfig.exe", "/flushdns"), new ToolStep("Ask the router for a fresh connection", "ipconfig.exe", "/renew") }),
            new Tool("A broken Microsoft Store", "Clears the Microsoft Store's cache. A blank window opens for a moment, then the Store starts.", "About a minute",
                new[] { new ToolStep("Reset the Microsoft Store", "wsreset.exe", "") }, Launch: true),
            new Tool("Disk check", $"Checks drive {drive} for file system errors while Windows keeps running, and says whether a repair is needed.", "5 to 20 minutes",
                new[] { new ToolStep("Check drive " + drive, "chkdsk.exe", drive + " /scan") }),
            new Tool(SfcStep.Title, "Checks Windows' own files and puts back any that are damaged or missing.", "5 to 15 minutes", new[] { SfcStep }, OfferRestore: true),
            new Tool(DismStep.Title, "Repairs the Windows image that the system file check copies from, using Windows Update.", "10 to 30 minutes", new[] { DismStep }, OfferRestore: true),
            new Tool(ComponentStep.Title, "Removes old versions of Windows components that updates have replaced, which frees space.", "5 to 20 minutes", new[] { ComponentStep }, OfferRestore: true),
            new Tool("Windows memory test", "Tests the memory for faults, which cause blue screens and sudden restarts. Windows asks when to restart; the test then runs for about 20 minutes and shows its result after the next sign-in.", "About 20 minutes",
                new[] { new ToolStep("Open the Windows memory test", "mdsched.exe", "") }, Launch: true),
        };

        var page = Page("Repair tools", "Windows' own repair commands, each explained before it runs. The output of each one appears at the bottom of this page.", out var body);
        body.Children.Add(Section("Quick fixes"));
        // The heading check uses the fixed index 6, so adding or removing a quick fix moves the
        // Repairs heading unless that number changes too.
        for (int i = 0; i < allTools.Length; i++)
        {
            // The quick fixes come first; the longer repairs follow under their own heading.
            if (i == 6) body.Children.Add(Section("Repairs"));
            var t = allTools[i];
            var grid = new Grid();
            // The first column takes the remaining width for the text, and the Auto column is just
            // wide enough for the button.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Ui.T(t.Title, 15, "Text", true));
            var desc = Ui.T(t.Desc, 13, "Muted");
            // The right margin of 20 keeps long descriptions clear of the button column.
            desc.Margin = new Thickness(0, 3, 20, 0);
            text.Children.Add(desc);
            var time = Ui.T("Takes: " + t.Time, 12, "Cyan");
            time.Margin = new Thickness(0, 6, 0, 0);
            text.Children.Add(time);
            grid.Children.Add(text);
            // t is declared inside the loop, so each button's lambda holds its own tool and not
            // the last one in the array.
            var run = ABtn("Run...", "Ghost", "Running...", () => RunTool(t));
            run.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(run, 1);
            grid.Children.Add(run);
            body.Children.Add(Ui.Card(grid, 18));
        }
        body.Children.Add(Section("Output"));
        // repairConsole.Root is the shared output area that both RunTool and RunPrivileged write
        // into.
        body.Children.Add(repairConsole.Root);
        return page;
    }

    async Task RunTool(Tool t)
    {
        // A tool that CareDesk runs itself needs administrator rights; a launched one asks Windows for them.
        if (!t.Launch && !Engine.IsAdmin)
        {
            Dialog.Info(this, "Needs full access", "Windows only lets administrators run its repair tools. Use Restart with full access at the top of the window.");
            return;
        }
        // This check follows the rights check and applies to launched tools too, so nothing starts
        // while another job runs.
        if (ConsolePanel.Running) { Dialog.Info(this, "One at a time", "Another job is still running. Wait for it to finish first.", null); return; }
        var steps = t.Steps.Select(s => s.Title).ToList();
        bool restore = false;
        // For example, a Time of "Under a minute" ends the text with "It takes under a minute."
        string text = t.Desc + " It takes " + t.Time.ToLower() + ".";
        // Only tools with OfferRestore use the overload with an extra option, and its choice comes
        // back in restore; otherwise restore stays false. Cancelling returns before anything is
        // logged.
        if (!(t.OfferRestore
                ? Dialog.Confirm(this, t.Title + ": start now?", text, steps, "Start", false, "Create a restore point first (takes about a minute)", true, out restore)
                : Dialog.Confirm(this, t.Title + ": start now?", text, steps, "Start")))
            return;
        // The restore point comes before the start is logged; if it fails, RestorePoint shows why
        // and the tool still runs.
        if (restore) await RestorePoint();
        Log.Write("Started: " + t.Title);
        if (t.Launch)
        {
            // Launched steps are started and left alone: the method returns without waiting, so no
            // exit code is checked and no "Finished" dialog appears.
            foreach (var s in t.Steps) Process.Start(new ProcessStartInfo(s.File, s.Args) { UseShellExecute = true });
            return;
        }
        // Steps run in order, and the first one that fails stops the rest.
        foreach (var s in t.Steps)
        {
            // For example, the clock tool's second step shows "A wrong clock: set the clock from
            // the internet...".
            statusText.Text = t.Title + ": " + s.Title.ToLower() + "...";
            // The last argument is false for the first step only and true for each step after it.
            int code = await repairConsole.Run(s.Title, s.File, s.Args, s.Unicode, s != t.Steps[0]);
            if (code != 0)
            {
                Log.Write($"{t.Title}: {s.Title} ended with code {code}");
                Dialog.Info(this, "Not finished", $"\"{s.Title}\" did not finish (code {code}), so nothing after it was run. The output at the bottom of the page says why.");
                return;
            }
        }
        Log.Write("Finished: " + t.Title);
        Dialog.Info(this, "Finished", t.Title + " has finished. The output at the bottom of the page shows what was done.");
    }

    /// <summary>One repair of the full service, run on the Repair tools page's output, as a result for its step row.</summary>
    async Task<(bool ok, string text)> RunPrivileged(ToolStep step)
    {
        // RunPrivileged always passes true as the last argument; an exit code of 2, for example,
        // gives (false, "Ended with code 2. The Repair tools page shows why.").
        int code = await repairConsole.Run(step.Title, step.File, step.Args, step.Unicode, true);
        return (code == 0, code == 0 ? "Finished." : $"Ended with code {code}. The Repair tools page shows why.");
    }

    /// <summary>
    /// Creates a restore point before a clean-up or a repair. A failure is shown, as the status bar is
    /// overwritten at once by the next step, but does not stop what follows.
    /// </summary>
    async Task RestorePoint()
    {
        var r = await eng.Run("restore");
        string message = r.GetProperty("message").ToString();
        bool ok = r.GetProperty("ok").GetBoolean();
        // The status bar shows the engine's message whether or not a restore point was made.
        statusText.Text = message;
        Log.Write((ok ? "Restore point: " : "No restore point: ") + message);
        // The engine's message is passed as the dialog's detail, and the dialog appears only on
        // failure.
        if (!ok) Dialog.Info(this, "No restore point was made", "Windows did not make a restore point, so what follows cannot be undone with System Restore. CareDesk will carry on when you press OK.", [message]);
    }
}
