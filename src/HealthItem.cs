namespace CareDesk;

/// <summary>
/// One finding of the health check. Status is "bad" (a problem), "warn" (a thing to check), "ok" or
/// "info". Latest is the round-trip time of the newest event or reading that made it bad or warn, or
/// "" when there is none; it decides whether a problem marked as dealt with has come back.
/// </summary>
public class HealthItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public string Status { get; set; } = "info";
    public string Summary { get; set; } = "";
    public string Advice { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Latest { get; set; } = "";
}
