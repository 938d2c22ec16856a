/*
 * Immutable records describe browser profiles, site notification settings and per-browser
 * protection results, while TrackerScan is a mutable tally whose counts are filled in during a
 * scan.
 */
using System.Collections.Generic;

namespace CareDesk;

public record BrowserProfile(string Browser, string Profile, string File, string Table, string HostCol);

public record SiteNotify(BrowserProfile P, string PrefFile, string Key, string Site);

public record Protection(string Browser, string Status, string Summary, string How);

public class TrackerScan
{
    public BrowserProfile P;
    public int Total, Trackers;
    public bool InUse;
    /// <summary>
    /// Starts as an empty dictionary, so entries can be added without a null check.
    /// </summary>
    public Dictionary<string, int> Companies = new();
    public string Error = "";
}
