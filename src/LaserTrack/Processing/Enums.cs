namespace LaserTrack.Processing;

/// <summary>Screen shape.</summary>
public enum Polarity
{
    Positive,   // rectangle (default)
    Negative,   // ellipse
}

public enum ZoneMode
{
    Exclusion,
    Inclusion,
}

/// <summary>State of one sensor's tracking loop.</summary>
public enum Status
{
    Idle,
    Starting,
    Running,
    Stopping,
    Faulted,
}
