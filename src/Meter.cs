namespace CareDesk;

// Placeholder until the issue "UI kit and theme" lands.
public class Meter : FrameworkElement
{
    public Meter(double height) => throw new NotImplementedException();
    public void Set(double percent) => throw new NotImplementedException();
}
