namespace CareDesk;

// Placeholder until the issue "UI kit and theme" lands.
public class ConsolePanel
{
    public static bool Running => throw new NotImplementedException();
    public FrameworkElement Root => throw new NotImplementedException();
    public string Text => throw new NotImplementedException();
    public event Action<double> Progress;
    public Task<int> Run(string title, string file, string args, bool unicode, bool append) => throw new NotImplementedException();
}
