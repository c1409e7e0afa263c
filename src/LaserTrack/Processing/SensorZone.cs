using System.Text.Json.Serialization;

namespace LaserTrack.Processing;

/// <summary>A rotated rectangle on the stage that masks the clusters of the sensors it lists.</summary>
public sealed class SensorZone
{
    [JsonPropertyName("Name")]        public string Name { get; set; } = "Zone";
    [JsonPropertyName("Mode")]        public ZoneMode Mode { get; set; }
    [JsonPropertyName("CenterX")]     public double CenterX { get; set; }
    [JsonPropertyName("CenterY")]     public double CenterY { get; set; }
    [JsonPropertyName("WidthMm")]     public double WidthMm { get; set; } = 500;
    [JsonPropertyName("HeightMm")]    public double HeightMm { get; set; } = 500;
    [JsonPropertyName("RotationDeg")] public double RotationDeg { get; set; }
    [JsonPropertyName("Sensors")]     public List<int> Sensors { get; set; } = new();

    public bool ContainsPoint(Vec2 point)
    {
        Vec2 local = (point - new Vec2(CenterX, CenterY)).Rotate(-RotationDeg * Math.PI / 180.0);
        return Math.Abs(local.X) <= WidthMm / 2 && Math.Abs(local.Y) <= HeightMm / 2;
    }

    public SensorZone Clone()
    {
        var copy = new SensorZone();
        copy.CopyFrom(this);
        return copy;
    }

    public void CopyFrom(SensorZone o)
    {
        Name = o.Name; Mode = o.Mode; CenterX = o.CenterX; CenterY = o.CenterY;
        WidthMm = o.WidthMm; HeightMm = o.HeightMm; RotationDeg = o.RotationDeg;
        Sensors = new List<int>(o.Sensors);
    }
}

public static class ZoneEvaluator
{
    /// <summary>
    /// Only the zones that list the sensor count: a point inside an exclusion zone is dropped and,
    /// where inclusion zones exist, a point outside all of them.
    /// </summary>
    public static bool IsPointAllowed(Vec2 point, IReadOnlyList<SensorZone> zones, int sensorIndex)
    {
        bool anyInclusion = false, inInclusion = false;
        foreach (var zone in zones)
        {
            if (!zone.Sensors.Contains(sensorIndex)) continue;
            bool inside = zone.ContainsPoint(point);
            if (zone.Mode == ZoneMode.Exclusion)
            {
                if (inside) return false;
            }
            else
            {
                anyInclusion = true;
                inInclusion |= inside;
            }
        }
        return !anyInclusion || inInclusion;
    }
}
