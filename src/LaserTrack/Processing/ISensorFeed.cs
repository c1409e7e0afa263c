using Configuration;
using Devices;

namespace LaserTrack.Processing;

/// <summary>A source of scans: the simulator or a SCIP2 scanner.</summary>
public interface ISensorFeed : IDisposable
{
    event Action<SampleFrame>? FrameReceived;
    /// <summary>A fault: the link dropped or failed.</summary>
    event Action<string>? MessageReceived;
    event Action<string, bool>? LogReceived;

    Task StartAsync(CancellationToken cancellationToken);

    ScanSettings GetScanSettings();
}

public static class SensorFactory
{
    public static ISensorFeed Create(SensorConfig sensor, ScanSettings settings) => sensor.SensorType switch
    {
        Alignment.Center => new TcpTransport(sensor.Host, sensor.TcpPort, settings),
        Alignment.Right => new SerialTransport(sensor.ComPort, sensor.Baud, sensor.SendScip2Switch, settings),
        _ => new SimulatedSensor(settings),
    };
}
