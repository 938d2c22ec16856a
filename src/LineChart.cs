using System.Globalization;
using System.Windows.Media;

namespace CareDesk;

/// <summary>
/// The health score over time: a line from check to check with a dot for each, red when that check
/// found problems, amber when it found things to check and green when it was clear, so the
/// Health check page shows whether the PC is getting better or worse.
/// </summary>
public class LineChart : FrameworkElement
{
    /// <summary>The checks to draw, oldest first (History.Load()). Fewer than two draw nothing.</summary>
    public List<HistoryPoint> Points = new();

    public LineChart()
    {
        Height = 170;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Room on the left for the score labels and at the bottom for the two dates.
        const double left = 32, right = 8, top = 8, bottom = 24;
        double w = ActualWidth - left - right, h = ActualHeight - top - bottom;
        if (Points.Count < 2 || w <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var grid = new Pen(Ui.R("Line"), 1);
        foreach (var s in new[] { 0, 50, 100 })
        {
            double y = top + h * (1 - s / 100.0);
            dc.DrawLine(grid, new Point(left, y), new Point(left + w, y));
            var t = Label(s.ToString(), dpi);
            dc.DrawText(t, new Point(left - 8 - t.Width, y - t.Height / 2));
        }

        // The checks are spaced evenly rather than by date, so several checks on one day stay apart.
        Point At(int i) => new(left + w * i / (Points.Count - 1), top + h * (1 - Points[i].Score / 100.0));
        var line = new StreamGeometry();
        using (var ctx = line.Open())
        {
            ctx.BeginFigure(At(0), false, false);
            for (int i = 1; i < Points.Count; i++) ctx.LineTo(At(i), true, true);
        }
        dc.DrawGeometry(null, new Pen(Ui.R("Accent"), 2) { LineJoin = PenLineJoin.Round }, line);
        // A ring in the card colour keeps each dot apart from the line running through it.
        var ring = new Pen(Ui.R("Card"), 2);
        for (int i = 0; i < Points.Count; i++)
            dc.DrawEllipse(Ui.R(Points[i].Bad > 0 ? "Red" : Points[i].Warn > 0 ? "Amber" : "Green"), ring, At(i), 5, 5);

        var first = Label(Points[0].When.ToString("d MMM"), dpi);
        var last = Label(Points[^1].When.ToString("d MMM"), dpi);
        dc.DrawText(first, new Point(left, top + h + 8));
        dc.DrawText(last, new Point(left + w - last.Width, top + h + 8));
    }

    static FormattedText Label(string text, double dpi) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Ui.R("Muted"), dpi);
}
