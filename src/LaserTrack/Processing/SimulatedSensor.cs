using Configuration;

namespace LaserTrack.Processing;

/// <summary>
/// The built-in simulator: a scan every scan period, each ray cast against a few round objects that
/// move slowly 1.5-1.8 m ahead of the sensor. Their positions follow the clock, so sensors at one place see the same objects.
/// </summary>
public sealed class SimulatedSensor : ISensorFeed
{
    private readonly ScanSettings _settings;
    private volatile bool _running;

    public event Action<SampleFrame>? FrameReceived;
    public event Action<string>? MessageReceived;
    public event Action<string, bool>? LogReceived;

    public SimulatedSensor(ScanSettings settings)
    {
        _settings = settings;
    }

    public ScanSettings GetScanSettings() => _settings;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _running = true;
        new Thread(Run) { IsBackground = true, Name = "Simulator" }.Start();
        LogReceived?.Invoke("simulator started", false);
        return Task.CompletedTask;
    }

    /// <summary>Stops the frames and reports the message as a dropped link would.</summary>
    public void SimulateDrop(string message)
    {
        _running = false;
        MessageReceived?.Invoke(message);
    }

    private void Run()
    {
        while (_running)
        {
            double t = Environment.TickCount64 / 1000.0;
            var objects = new[]
            {
                (new Vec2(-300 + 150 * Math.Sin(0.7 * t), 1650 + 100 * Math.Cos(0.5 * t)), 30.0),
                (new Vec2(300 + 150 * Math.Cos(0.6 * t), 1700 + 80 * Math.Sin(0.9 * t)), 35.0),
            };
            FrameReceived?.Invoke(new SampleFrame(_settings.FirstStep, CastRanges(_settings, objects)));
            Thread.Sleep(Math.Max(1, _settings.PollIntervalMs));
        }
    }

    /// <summary>Range [mm] of each step's ray to the nearest of the round objects (sensor mm), 0 where it hits none.</summary>
    public static int[] CastRanges(ScanSettings settings, IReadOnlyList<(Vec2 Center, double Radius)> objects)
    {
        var ranges = new int[Math.Max(0, settings.LastStep - settings.FirstStep + 1)];
        for (int i = 0; i < ranges.Length; i++)
        {
            Vec2 ray = settings.ToPoint(settings.FirstStep + i, 1.0);
            double best = double.MaxValue;
            foreach (var (center, radius) in objects)
            {
                double along = ray.X * center.X + ray.Y * center.Y;
                double across2 = center.X * center.X + center.Y * center.Y - along * along;
                double inside2 = radius * radius - across2;
                if (inside2 < 0) continue;
                double hit = along - Math.Sqrt(inside2);
                if (hit > 0 && hit < best) best = hit;
            }
            ranges[i] = best == double.MaxValue ? 0 : (int)Math.Round(best);
        }
        return ranges;
    }

    public void Dispose()
    {
        _running = false;
    }
}
