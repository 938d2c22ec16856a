namespace CareDesk;

// Placeholder until the issue "Engine: start-up, programs, app updates, scheduled tasks and browsers" lands.
public partial class Engine
{
    static object StartupList() => throw new NotImplementedException();
    static object StartupSet(string arg) => throw new NotImplementedException();
    static object ProgramsFull() => throw new NotImplementedException();
    static object Leftovers(string arg) => throw new NotImplementedException();
    static object UpdatesList() => throw new NotImplementedException();
    static object TaskGet() => throw new NotImplementedException();
    static object TaskSet(string arg) => throw new NotImplementedException();
    static object BrowserState() => throw new NotImplementedException();
    static object BrowserClose(string arg) => throw new NotImplementedException();
}
