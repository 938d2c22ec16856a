using System.Windows.Media;

namespace CareDesk;

/// <summary>
/// A rounded progress bar in the scheme's gradient, such as the share of steps done while a
/// maintenance job runs.
/// </summary>
public class Meter : FrameworkElement
{
    double percent;

    public Meter(double height)
    {
        Height = height;
    }

    /// <summary>Fills the bar to that percentage, held between 0 and 100.</summary>
    public void Set(double percent)
    {
        this.percent = Math.Clamp(percent, 0, 100);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double h = ActualHeight, r = h / 2;
        dc.DrawRoundedRectangle(Ui.R("Track"), null, new Rect(0, 0, ActualWidth, h), r, r);
        // The filled part is never narrower than it is tall, so a small share still shows as a dot.
        double w = ActualWidth * percent / 100;
        if (w > 0) dc.DrawRoundedRectangle(Ui.R("Brand"), null, new Rect(0, 0, Math.Min(ActualWidth, Math.Max(w, h)), h), r, r);
    }
}
