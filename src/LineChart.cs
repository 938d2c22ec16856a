namespace CareDesk;

// Placeholder until the issue "UI kit and theme" lands.
public class LineChart : FrameworkElement
{
    public List<HistoryPoint> Points = new();
}
