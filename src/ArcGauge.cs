namespace CareDesk;

// Placeholder until the issue "UI kit and theme" lands.
public class ArcGauge : FrameworkElement
{
    public bool HighIsGood;
    public double Thickness = 9;
    public string Suffix = "%";
    public string Caption = "";
    public string? CentreOverride;
    public ArcGauge(double size) => throw new NotImplementedException();
    public void Set(double value) => throw new NotImplementedException();
}
