/*
 * Immutable 2D value type with vector arithmetic, length, distance, counter-clockwise rotation and
 * an invariant-culture text form rounded to three decimals; SensorZone subtracts a zone's centre
 * and rotates by the negated angle to get a point in the zone's own axes.
 */
namespace LaserTrack.Processing;

/// <summary>Immutable 2D point or vector [mm, or screen units].</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);

    public double Length() => Math.Sqrt(X * X + Y * Y);

    public double DistanceTo(Vec2 other) => (this - other).Length();

    /// <summary>Rotated counter-clockwise by the angle [rad].</summary>
    public Vec2 Rotate(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        // Standard rotation matrix: (1, 0) rotated by π/2 gives (0, 1).
        return new Vec2(X * c - Y * s, X * s + Y * c);
    }

    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###})");
}
