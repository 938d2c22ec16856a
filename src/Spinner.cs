/*
 * A fixed-size busy indicator that draws one rounded three-quarter arc in OnRender. It spins by
 * animating a RotateTransform about its centre, only while the control is visible.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CareDesk;

/// <summary>
/// The one animated busy indicator we use: a 270° arc on the brush's stroke, rotating at a fixed speed.
/// </summary>
public class Spinner : FrameworkElement
{
    private readonly Brush brush;
    private readonly double thick;
    private readonly RotateTransform rot = new();

    public Spinner(double size, string brushKey = "Accent", double thick = 2.5)
    {
        // OnRender also reads Width, so the control must keep this square size.
        Width = Height = size;
        brush = Ui.R(brushKey);
        this.thick = thick;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = rot;
        VerticalAlignment = VerticalAlignment.Center;
        // Hiding the control removes the animation so it stops running, and each time it is shown
        // the spin restarts from 0°.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                var a = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever };
                rot.BeginAnimation(RotateTransform.AngleProperty, a);
            }
            else rot.BeginAnimation(RotateTransform.AngleProperty, null);
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The radius is inset by half the stroke so the pen stays inside the bounds: size 20 with
        // thickness 2.5 gives radius 8.75 around centre 10.
        var radius = Width / 2 - thick / 2;
        var cx = Width / 2;
        // a single arc from 12:00 going round three-quarters of the circle
        var pen = new Pen(brush, thick) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(cx, cx - radius), false, false);
            // The arc ends at 9:00, and the large-arc flag picks the 270° clockwise path rather
            // than the 90° one.
            ctx.ArcTo(new Point(cx - radius, cx), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(null, pen, g);
    }
}
