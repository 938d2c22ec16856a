using System.Globalization;
using System.Windows.Media;

namespace CareDesk;

/// <summary>
/// A colour scheme: its name, the two colours of its gradient (as hex) and whether it is a light
/// scheme, which decides the background, card and text colours that go with it.
/// </summary>
public record Palette(string Name, string A, string B, bool Light);

/// <summary>
/// The colour scheme and text size chosen in Settings, kept in Store, and the brushes every page
/// draws with. Apply runs once at start-up, before any window, so a new choice shows after a restart.
/// </summary>
public static class Theme
{
    // The gradient colours are deep enough for the white text of a Primary button at both ends.
    /// <summary>Seven dark schemes, then three light ones, in the order Settings shows them.</summary>
    public static Palette[] All { get; } =
    [
        new("Ocean", "#0284C7", "#4F46E5", false),
        new("Aurora", "#059669", "#0D9488", false),
        new("Sunset", "#EA580C", "#DB2777", false),
        new("Violet", "#7C3AED", "#C026D3", false),
        new("Forest", "#4D7C0F", "#15803D", false),
        new("Ember", "#DC2626", "#B45309", false),
        new("Graphite", "#64748B", "#334155", false),
        new("Daylight", "#2563EB", "#7C3AED", true),
        new("Meadow", "#047857", "#0E7490", true),
        new("Blossom", "#BE185D", "#E11D48", true),
    ];

    /// <summary>The saved scheme, or the first one when none is saved or the saved name is unknown.</summary>
    public static Palette Current => All.FirstOrDefault(p => p.Name == Store.Get("theme")) ?? All[0];

    /// <summary>How much larger text and buttons are drawn: 1.0, 1.15 or 1.30, and 1.0 when unset.</summary>
    public static double Scale =>
        double.TryParse(Store.Get("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1.0;

    public static void SavePreferences(string name, double scale)
    {
        Store.Set("theme", name);
        // The invariant culture keeps the decimal point a point, whatever the PC's language.
        Store.Set("scale", scale.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Puts every brush the pages and App.xaml's styles name into the application's resources, for
    /// the current scheme. App.OnStartup calls it before anything else is drawn, in every kind of run.
    /// </summary>
    public static void Apply()
    {
        var p = Current;
        var res = Application.Current.Resources;
        void Solid(string key, string dark, string light) => res[key] = new SolidColorBrush(Ui.C(p.Light ? light : dark));
        // Bg and Line match the previews on the Settings tiles.
        Solid("Bg", "#0B1220", "#F3F6FB");
        Solid("Line", "#2A3A52", "#D5DDE8");
        Solid("Card", "#121B2C", "#FFFFFF");
        Solid("CardAlt", "#18233A", "#EAEFF6");
        Solid("Text", "#E6EDF7", "#142033");
        Solid("Muted", "#93A2B8", "#5B6B80");
        Solid("GhostLine", "#3B4E6B", "#B9C6D6");
        Solid("Track", "#22304A", "#DDE4EE");
        // The status colours are darker on light schemes so they stay readable as text.
        Solid("Green", "#34D399", "#15803D");
        Solid("Amber", "#FBBF24", "#B45309");
        Solid("Red", "#F87171", "#DC2626");
        Solid("Blue", "#60A5FA", "#2563EB");
        Solid("Cyan", "#22D3EE", "#0E7490");
        res["Accent"] = new SolidColorBrush(Ui.C(p.A));
        res["Brand"] = Ui.Grad(p.A, p.B);
        // The home page's top card: the scheme's gradient, faint enough that the page shows through
        // and its text stays readable.
        Color a = Ui.C(p.A), b = Ui.C(p.B);
        res["HeroFill"] = new LinearGradientBrush(Color.FromArgb(p.Light ? (byte)38 : (byte)64, a.R, a.G, a.B),
                                                  Color.FromArgb(p.Light ? (byte)12 : (byte)20, b.R, b.G, b.B), 0);
        // The glyphs the pages use (such as \uE74D) are in both fonts; Windows 10 has only the second.
        res["Icons"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    }
}
