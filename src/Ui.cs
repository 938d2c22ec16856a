using System.Windows.Media;

namespace CareDesk;

// Placeholder until the issue "UI kit and theme" lands.
public static class Ui
{
    public static Brush R(string key) => throw new NotImplementedException();
    public static TextBlock T(string text, double size, string brushKey, bool bold = false) => throw new NotImplementedException();
    public static Button Btn(string text, string styleKey, Action click) => throw new NotImplementedException();
    public static Border Card(UIElement child, double padding = 22) => throw new NotImplementedException();
    public static FrameworkElement Loading(string text, Action cancel = null) => throw new NotImplementedException();
    public static Border Pill(string text, string colourKey) => throw new NotImplementedException();
    public static TextBlock Icon(string glyph, double size, string colourKey) => throw new NotImplementedException();
    public static LinearGradientBrush Grad(string hexA, string hexB, double angle = 0) => throw new NotImplementedException();
    public static Color C(string hex) => throw new NotImplementedException();
    public static Style St(string key) => throw new NotImplementedException();
    public static void Reveal(FrameworkElement element, double offset, int ms) => throw new NotImplementedException();
}
