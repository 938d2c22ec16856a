using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CareDesk;

/// <summary>
/// The small building blocks every page is made of (text, buttons, cards, labels), drawn with the
/// brushes and styles of the current colour scheme so the pages look alike.
/// </summary>
public static class Ui
{
    /// <summary>The brush of that name from the application's resources (see Theme.Apply).</summary>
    public static Brush R(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>A wrapping piece of text in the colour of that name.</summary>
    public static TextBlock T(string text, double size, string brushKey, bool bold = false) => new()
    {
        Text = text, FontSize = size, Foreground = R(brushKey), TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
    };

    /// <summary>A button in the "Primary" or "Ghost" style that runs click when pressed.</summary>
    public static Button Btn(string text, string styleKey, Action click)
    {
        var b = new Button { Content = text, Style = St(styleKey) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A rounded panel on the card colour with a thin edge, the frame around each block of a page.</summary>
    public static Border Card(UIElement child, double padding = 22) => new()
    {
        Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(12),
        Background = R("Card"), BorderBrush = R("Line"), BorderThickness = new Thickness(1),
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// A spinner with a line saying what is happening, and a Cancel link when cancel is given, shown
    /// while a page waits for slow work.
    /// </summary>
    public static FrameworkElement Loading(string text, Action cancel = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 10, 0, 10) };
        row.Children.Add(new Spinner(18));
        var label = T(text, 14, "Muted");
        label.Margin = new Thickness(12, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        if (cancel != null)
        {
            var stop = new Button { Content = "Cancel", Style = St("LinkBtn"), Margin = new Thickness(16, 0, 0, 0) };
            stop.Click += (_, _) => cancel();
            row.Children.Add(stop);
        }
        return row;
    }

    /// <summary>A small rounded label in that colour on a faint tint of it, for a short status.</summary>
    public static Border Pill(string text, string colourKey)
    {
        // The colour keys passed here are all plain colours (SolidColorBrush).
        var c = ((SolidColorBrush)R(colourKey)).Color;
        return new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 4),
            Background = new SolidColorBrush(Color.FromArgb(40, c.R, c.G, c.B)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = R(colourKey) }
        };
    }

    /// <summary>One glyph from the Windows icon font, in the colour of that name.</summary>
    public static TextBlock Icon(string glyph, double size, string colourKey) => new()
    {
        Text = glyph, FontSize = size, Foreground = R(colourKey), VerticalAlignment = VerticalAlignment.Center,
        FontFamily = (FontFamily)Application.Current.Resources["Icons"]
    };

    /// <summary>A gradient between two hex colours; angle 0 runs left to right, 90 top to bottom.</summary>
    public static LinearGradientBrush Grad(string hexA, string hexB, double angle = 0) => new(C(hexA), C(hexB), angle);

    /// <summary>The colour written as hex, such as "#0B1220".</summary>
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>A style from App.xaml.</summary>
    public static Style St(string key) => (Style)Application.Current.Resources[key];

    /// <summary>Fades the element in while it rises by offset, over ms milliseconds, so new results are noticed.</summary>
    public static void Reveal(FrameworkElement element, double offset, int ms)
    {
        var move = new TranslateTransform(0, offset);
        element.RenderTransform = move;
        var time = TimeSpan.FromMilliseconds(ms);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, time) { EasingFunction = ease });
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offset, 0, time) { EasingFunction = ease });
    }
}
