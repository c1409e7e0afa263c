namespace LaserTrack.Processing;

/// <summary>One scan: the ranges [mm] from the first step on; 0 = no echo.</summary>
public sealed class SampleFrame
{
    public SampleFrame(int offset, int[] samples)
    {
        Offset = offset;
        Samples = samples;
    }

    public int Offset { get; }
    public int[] Samples { get; }
}

/// <summary>A contact mapped onto a screen: position 0..1, velocity in screen units per second, size [mm].</summary>
public sealed record LaserPath(int Id, int Screen, double X, double Y, double VX, double VY, double Size);
