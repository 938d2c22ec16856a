namespace CareDesk;

public partial class MainWindow : Window
{
    /// <summary>
    /// An installed program's details, with its size held as a byte count in a double and the
    /// install date kept as a string rather than a parsed date.
    /// </summary>
    record Prog(string Name, string Publisher, string Version, double Bytes, string Installed, string Uninstall, string Location);
    // One step of a fix: a program to launch and the arguments to launch it with.
    record ToolStep(string Title, string File, string Args, bool Unicode = false);
    /// <summary>
    /// A repair tool made of ordered steps; Launch and OfferRestore default to false, so a tool
    /// built without them has both flags off.
    /// </summary>
    record Tool(string Title, string Desc, string Time, ToolStep[] Steps, bool Launch = false, bool OfferRestore = false);
}
