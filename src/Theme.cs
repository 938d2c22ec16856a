namespace CareDesk;

// Placeholder until the issue "UI kit and theme" lands.
public record Palette(string Name, string A, string B, bool Light);

public static class Theme
{
    public static Palette[] All => throw new NotImplementedException();
    public static Palette Current => throw new NotImplementedException();
    public static double Scale => throw new NotImplementedException();
    public static void SavePreferences(string name, double scale) => throw new NotImplementedException();
    public static void Apply() => throw new NotImplementedException();
}
