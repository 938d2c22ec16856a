namespace CareDesk;

/// <summary>
/// Which winget packages count as security updates, which of those the weekly check may install by
/// itself, and which ones the person has chosen to ignore.
/// </summary>
public static class UpdateRules
{
    // The part the weekly check may update without asking: web browsers and the runtimes other
    // programs depend on, as the Settings option lists them.
    static readonly string[] Auto =
    {
        "Google.Chrome", "Microsoft.Edge", "Mozilla.Firefox", "Brave.Brave",
        "Microsoft.DotNet", "Microsoft.VCRedist", "Microsoft.EdgeWebView2Runtime",
        "Oracle.JavaRuntimeEnvironment", "Oracle.JDK", "EclipseAdoptium", "Microsoft.OpenJDK", "Amazon.Corretto"
    };

    // Other programs that touch the internet or open files from it: more browsers, PDF readers and
    // the like. These are offered first on the App updates page but never installed by themselves.
    static readonly string[] AlsoSecurity =
    {
        "Opera.Opera", "Vivaldi.Vivaldi", "Adobe.Acrobat", "Foxit.FoxitReader", "SumatraPDF.SumatraPDF",
        "Python.Python", "OpenJS.NodeJS", "Zoom.Zoom", "VideoLAN.VLC", "7zip.7zip"
    };

    // A rule names a package or a family of them: "Microsoft.DotNet" covers
    // "Microsoft.DotNet.DesktopRuntime.8", while "Microsoft.Edge" does not cover "Microsoft.EdgeDriver".
    static bool Matches(string id, string[] rules) =>
        rules.Any(r => id.Equals(r, StringComparison.OrdinalIgnoreCase) || id.StartsWith(r + ".", StringComparison.OrdinalIgnoreCase));

    public static bool IsAuto(string id) => Matches(id ?? "", Auto);

    public static bool IsSecurity(string id) => IsAuto(id) || Matches(id ?? "", AlsoSecurity);

    /// <summary>Whether the person switched on automatic security updates in Settings.</summary>
    public static bool AutoOn => Store.Get("autoupdate") == "1";

    /// <summary>The ids the person asked not to be offered, compared without regard to case.</summary>
    public static HashSet<string> Ignored =>
        new(Store.Get("ignored").Split('|', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

    public static void SetIgnored(string id, bool on)
    {
        var set = Ignored;
        if (on) set.Add(id); else set.Remove(id);
        Store.Set("ignored", string.Join("|", set));
    }
}
