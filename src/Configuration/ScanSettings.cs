using LaserTrack.Processing;

namespace Configuration;

/// <summary>Scan geometry of a SCIP2 scanner (the PP parameters) and the scan period.</summary>
public sealed class ScanSettings
{
    public int FirstStep { get; set; }
    public int LastStep { get; set; }
    public int FrontStep { get; set; }
    public int StepsPerRevolution { get; set; } = 1440;
    public double MinRange { get; set; }
    public double MaxRange { get; set; }
    public int PollIntervalMs { get; set; } = 25;

    /// <summary>Step and range [mm] → sensor point [mm]: the front step along +Y, steps turning counter-clockwise.</summary>
    public Vec2 ToPoint(int step, double range)
    {
        double angle = (step - FrontStep) * 2.0 * Math.PI / StepsPerRevolution;
        return new Vec2(0, range).Rotate(angle);
    }

    public ScanSettings Clone() => (ScanSettings)MemberwiseClone();
}
