using System.IO;
using System.Text;
using System.Text.Json;

namespace CareDesk;

// Placeholder until the issue "Main window" lands.
public partial class MainWindow
{
    readonly Engine eng = new();
    string current = "";
    readonly Dictionary<string, FrameworkElement> pages = new();
    readonly HashSet<string> loaded = new();
    readonly List<Button> maintButtons = new();
    readonly ConsolePanel repairConsole = new(), updateConsole = new();
    readonly List<(CheckBox CheckBox, string Id, string Title, double Bytes, int Files)> cleanRows = new();
    readonly List<(CheckBox Box, string Name, string Id, string Current, string Available)> updateRows = new();
    readonly List<string[]> updateFound = new();
    List<Prog> progs = new();
    List<TrackerScan> privScans = new();
    Tool[] allTools;
    readonly RadioButton[] modeChoice = new RadioButton[3];
    readonly StringBuilder log = new();
    string AppRoot => Path.GetDirectoryName(App.ExePath)!;

    public MainWindow(string? shot, bool runHealth, string? liveTest, string? liveDest) => throw new NotImplementedException();
    void Show(string name) => throw new NotImplementedException();
    Task Work(string label, Func<Task> f) => throw new NotImplementedException();
    void Safe(Func<Task> f) => throw new NotImplementedException();
    Button ABtn(string text, string styleKey, string busyText, Func<Task> f) => throw new NotImplementedException();
    ScrollViewer Page(string title, string desc, out StackPanel body, params UIElement[] buttons) => throw new NotImplementedException();
    FrameworkElement Section(string title) => throw new NotImplementedException();
    FrameworkElement Empty(string text) => throw new NotImplementedException();
    FrameworkElement BuildHealth() => throw new NotImplementedException();
    FrameworkElement BuildToolbox() => throw new NotImplementedException();
    FrameworkElement BuildRepair() => throw new NotImplementedException();
    Task ShowTable(string cmd, string title) => throw new NotImplementedException();
    Task<(bool ok, string text)> RunPrivileged(ToolStep step) => throw new NotImplementedException();
    Task RestorePoint() => throw new NotImplementedException();
    bool BrowserHidden(JsonElement state, string browser) => throw new NotImplementedException();
}
