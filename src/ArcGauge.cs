using System.Globalization;
using System.Windows.Media;

namespace CareDesk;

/// <summary>
/// A round dial open at the bottom, with the value as a number in the middle: the health score on
/// the home page and the processor, memory and drive gauges beside it. The arc turns green, amber
/// or red, so a glance says whether the value is good.
/// </summary>
public class ArcGauge : FrameworkElement
{
    /// <summary>True when a high value is good (the health score); false when a low one is (processor, memory, drive).</summary>
    public bool HighIsGood;
    /// <summary>The width of the arc.</summary>
    public double Thickness = 9;
    /// <summary>What follows the number: "%" unless set.</summary>
    public string Suffix = "%";
    /// <summary>A short line under the number, or nothing when empty.</summary>
    public string Caption = "";
    /// <summary>Shown instead of the number when not null, such as "?" before the first health check.</summary>
    public string? CentreOverride;
    double value;

    public ArcGauge(double size)
    {
        Width = Height = size;
    }

    /// <summary>Shows a value from 0 to 100; anything outside is held to that range.</summary>
    public void Set(double value)
    {
        this.value = Math.Clamp(value, 0, 100);
        InvalidateVisual();
    }

    // The score is 100 less 12 for each problem and 4 for each thing to check, so one problem (88)
    // already turns it amber. For the processor, memory and drive, 70% is amber and 90% red.
    string Colour() => HighIsGood ? (value >= 90 ? "Green" : value >= 60 ? "Amber" : "Red")
                                  : (value < 70 ? "Green" : value < 90 ? "Amber" : "Red");

    protected override void OnRender(DrawingContext dc)
    {
        double c = Width / 2, r = c - Thickness / 2;
        Arc(dc, c, r, 100, Ui.R("Track"));
        if (value > 0) Arc(dc, c, r, value, Ui.R(Colour()));

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var number = Label(CentreOverride ?? Math.Round(value) + Suffix, Width * 0.25, "Text", FontWeights.Bold, dpi);
        var caption = Label(Caption, Math.Max(11, Width * 0.07), "Muted", FontWeights.Normal, dpi);
        // The number and the caption together are centred on the middle of the dial.
        double top = c - (number.Height + (Caption == "" ? 0 : caption.Height)) / 2;
        dc.DrawText(number, new Point(c - number.Width / 2, top));
        if (Caption != "") dc.DrawText(caption, new Point(c - caption.Width / 2, top + number.Height));
    }

    // Draws the arc from the lower left round the top towards the lower right, for the given share
    // of 270°. Angles are measured clockwise from three o'clock, as the screen's y runs downwards,
    // so the start at 135° is the lower left and a full dial ends at 45°, the lower right.
    void Arc(DrawingContext dc, double c, double r, double percent, Brush brush)
    {
        double sweep = 270 * percent / 100;
        Point At(double deg) => new(c + r * Math.Cos(deg * Math.PI / 180), c + r * Math.Sin(deg * Math.PI / 180));
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(At(135), false, false);
            ctx.ArcTo(At(135 + sweep), new Size(r, r), 0, sweep > 180, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(null, new Pen(brush, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);
    }

    static FormattedText Label(string text, double size, string brushKey, FontWeight weight, double dpi) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size, Ui.R(brushKey), dpi);
}
