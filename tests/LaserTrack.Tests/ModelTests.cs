/*
 * Unit tests of the model: zone masking per sensor, sensor pose transforms, screen mapping for
 * rectangle, turned, ellipse and margin screens, profile save and load, Normalize's clamps, path
 * resolution, track id reuse and cluster splitting. Objects are built directly, except the profile
 * test, which writes a temporary JSON file and deletes it in finally.
 */
using Configuration;
using LaserTrack.Processing;
using Xunit;

namespace LaserTrack.Tests;

public class ModelTests
{
    [Fact]
    public void Zones_MaskPerSensorAsSelfTestExpects()
    {
        // The square is centred at the origin with half-size 100, so (50, 50) is inside and (200,
        // 0) is out because |x| = 200 > 100.
        var square = new SensorZone { Mode = ZoneMode.Exclusion, WidthMm = 200, HeightMm = 200, Sensors = { 0 } };
        Assert.True(square.ContainsPoint(new Vec2(50, 50)));
        Assert.False(square.ContainsPoint(new Vec2(200, 0)));
        var exclusion = new List<SensorZone> { square };
        Assert.False(ZoneEvaluator.IsPointAllowed(new Vec2(0, 0), exclusion, 0));
        Assert.True(ZoneEvaluator.IsPointAllowed(new Vec2(500, 0), exclusion, 0));
        // Sensor 1 is not listed by the zone, so the zone is skipped and, with no inclusion zone,
        // the point passes.
        Assert.True(ZoneEvaluator.IsPointAllowed(new Vec2(0, 0), exclusion, 1));

        var turned = new SensorZone { WidthMm = 200, HeightMm = 200, RotationDeg = 45, Sensors = { 0 } };
        // Undoing the 45° turn takes (95, 95) to about (134.4, 0) in zone axes, beyond the
        // half-width 100.
        Assert.False(turned.ContainsPoint(new Vec2(95, 95)));
        Assert.True(turned.ContainsPoint(new Vec2(0, 0)));

        // This zone covers x and y from 0 to 1000, so (-50, 500) is outside it and dropped for
        // sensor 0, while sensor 1, not listed, and an empty zone list let every point through.
        var inclusion = new List<SensorZone> { new() { Mode = ZoneMode.Inclusion, CenterX = 500, CenterY = 500, WidthMm = 1000, HeightMm = 1000, Sensors = { 0 } } };
        Assert.False(ZoneEvaluator.IsPointAllowed(new Vec2(-50, 500), inclusion, 0));
        Assert.True(ZoneEvaluator.IsPointAllowed(new Vec2(500, 500), inclusion, 0));
        Assert.True(ZoneEvaluator.IsPointAllowed(new Vec2(-50, 500), inclusion, 1));
        Assert.True(ZoneEvaluator.IsPointAllowed(new Vec2(9, 9), new List<SensorZone>(), 0));
    }

    [Fact]
    public void SensorPose_RotatesOffsetsAndMirrors()
    {
        var turned = new SensorConfig { PosX = 1000, PosY = 500, RotationDeg = 90 };
        // Expected because (0, 1000) turned 90° counter-clockwise is (-1000, 0), and adding the
        // position (1000, 500) gives (0, 500).
        Assert.True(turned.TransformPoint(new Vec2(0, 1000)).DistanceTo(new Vec2(0, 500)) < 1e-6);
        var mirrored = new SensorConfig { PosX = 10, Mirror = true };
        // Mirroring flips x, (100, 200) to (-100, 200), and then PosX 10 is added, giving (-90,
        // 200).
        Assert.True(mirrored.TransformPoint(new Vec2(100, 200)).DistanceTo(new Vec2(-90, 200)) < 1e-9);
    }

    [Fact]
    public void ScreenMapping_CentreCornerOutsideEllipseMargin()
    {
        // The screen spans x -900 to 900 and y 1550 to 2150; its top right corner is expected at
        // (1, 0), so the mapped y falls as world y rises, and (950, 1850) lies 50 mm outside.
        var rect = new BeamMapper(new ScreenConfig { CenterY = 1850, WidthMm = 1800, HeightMm = 600 });
        Assert.True(rect.TryMapPoint(new Vec2(0, 1850), out var centre) && centre.DistanceTo(new Vec2(0.5, 0.5)) < 1e-9);
        Assert.True(rect.TryMapPoint(new Vec2(900, 2150), out var corner) && corner.DistanceTo(new Vec2(1, 0)) < 1e-9);
        Assert.False(rect.TryMapPoint(new Vec2(950, 1850), out _));

        var turned = new BeamMapper(new ScreenConfig { WidthMm = 1000, HeightMm = 500, RotationDeg = 90 });
        // Undoing the 90° turn takes (-125, 250) to (250, 125) in screen axes, so x = 0.5 +
        // 250/1000 = 0.75 and y = 0.5 - 125/500 = 0.25.
        Assert.True(turned.TryMapPoint(new Vec2(-125, 250), out var turnedPoint) && turnedPoint.DistanceTo(new Vec2(0.75, 0.25)) < 1e-9);

        var ellipse = new BeamMapper(new ScreenConfig { CenterY = 1850, WidthMm = 1800, HeightMm = 600, Shape = Polarity.Negative });
        // Polarity.Negative is expected to act as an ellipse: (890, 1850) lies near the end of its
        // long axis, while (890, 2140) sits inside the rectangle but gives (890/900)² + (290/300)²
        // ≈ 1.9 > 1.
        Assert.True(ellipse.TryMapPoint(new Vec2(890, 1850), out _));
        Assert.False(ellipse.TryMapPoint(new Vec2(890, 2140), out _));

        var margin = new BeamMapper(new ScreenConfig { CenterY = 1850, WidthMm = 1800, HeightMm = 600, MarginMm = 100 });
        // With a 100 mm margin, a point 50 mm past the edge is accepted and expected at x = 1,
        // while one 200 mm past is still rejected.
        Assert.True(margin.TryMapPoint(new Vec2(950, 1850), out var edge) && Math.Abs(edge.X - 1.0) < 1e-9);
        Assert.False(margin.TryMapPoint(new Vec2(1100, 1850), out _));
    }

    [Fact]
    public void Profile_SaveThenLoadKeepsSensorsScreensAndZones()
    {
        var config = new AppConfig { MergeWorldMm = 222, Autoplay = true };
        config.Sensors.Add(new SensorConfig { Name = "A", SensorType = Alignment.Center, Host = "127.0.0.1", PosX = 123, RotationDeg = 30, Mirror = true });
        config.Sensors.Add(new SensorConfig { Name = "B", SensorType = Alignment.Right, ComPort = "/dev/ttyACM0", Enabled = false });
        config.Screens.Add(new ScreenConfig { Shape = Polarity.Negative, MarginMm = 25, SensorIndices = { 1 } });
        config.Zones.Add(new SensorZone { Mode = ZoneMode.Inclusion, WidthMm = 300, RotationDeg = 15, Sensors = { 0 } });
        config.Zones.Add(new SensorZone { Mode = ZoneMode.Exclusion, Sensors = { 1 } });
        config.Output.RawOscAddress = "/p/{id}";
        string path = Path.Combine(Path.GetTempPath(), $"lasertrack-{Guid.NewGuid():N}.json");
        try
        {
            config.Save(path);
            var loaded = AppConfig.Load(path);
            Assert.Equal(new[] { Alignment.Center, Alignment.Right }, loaded.Sensors.Select(s => s.SensorType));
            Assert.Equal("127.0.0.1", loaded.Sensors[0].Host);
            Assert.True(loaded.Sensors[0].Mirror && loaded.Sensors[0].PosX == 123 && loaded.Sensors[0].RotationDeg == 30);
            Assert.Equal("/dev/ttyACM0", loaded.Sensors[1].ComPort);
            Assert.Equal(Polarity.Negative, loaded.Screens[0].Shape);
            Assert.Equal(new[] { 1 }, loaded.Screens[0].SensorIndices);
            Assert.Equal(new[] { ZoneMode.Inclusion, ZoneMode.Exclusion }, loaded.Zones.Select(z => z.Mode));
            Assert.Equal(300, loaded.Zones[0].WidthMm);
            Assert.Equal(new[] { 0 }, loaded.Zones[0].Sensors);
            Assert.Equal("/p/{id}", loaded.Output.RawOscAddress);
            Assert.True(loaded.Autoplay && loaded.MergeWorldMm == 222);
            // CopyFrom is expected to carry Enabled over from sensor B, which was saved disabled.
            loaded.Sensors[0].CopyFrom(loaded.Sensors[1]);
            Assert.False(loaded.Sensors[0].Enabled);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Normalize_ClampsAndGivesAScreenWithoutSensorsAllOfThem()
    {
        var config = new AppConfig { FusionFps = 1000, MergeWorldMm = -5 };
        config.Sensors.Add(new SensorConfig { TcpPort = 0, MinTouchSegments = 0, SensorType = (Alignment)7 });
        config.Sensors.Add(new SensorConfig());
        // Index 5 names neither of the two sensors, and Normalize is expected to give the screen
        // all of them instead.
        config.Screens.Add(new ScreenConfig { SensorIndices = { 5 } });
        // A zone width of 0 is expected to become 1, and null Sensors an empty list.
        config.Zones.Add(new SensorZone { WidthMm = 0, Sensors = null! });
        config.Tracker.Kalman = 3;
        // 70000 is above the highest UDP port, 65535, and is expected to fall back to 3333.
        config.Output.TuioPort = 70000;
        config.Normalize();
        Assert.Equal(240, config.FusionFps);
        Assert.Equal(0, config.MergeWorldMm);
        Assert.Equal(10940, config.Sensors[0].TcpPort);
        Assert.Equal(1, config.Sensors[0].MinTouchSegments);
        Assert.Equal(Alignment.Left, config.Sensors[0].SensorType);
        Assert.Equal(new[] { 0, 1 }, config.Screens[0].SensorIndices);
        Assert.Equal(1, config.Zones[0].WidthMm);
        Assert.Empty(config.Zones[0].Sensors);
        Assert.Equal(1, config.Tracker.Kalman);
        Assert.Equal(3333, config.Output.TuioPort);
    }

    [Fact]
    public void ResolvePath_NamesGoToAppDataAndPathsBecomeAbsolute()
    {
        // A bare name, trimmed, is expected in AppDataFolder with ".json" added; a name with an
        // extension or folder becomes absolute against the working directory, and an empty one
        // gives the default path.
        Assert.Equal(Path.Combine(AppConfig.AppDataFolder, "stage.json"), AppConfig.ResolvePath(" stage "));
        Assert.Equal(Path.GetFullPath("show.json"), AppConfig.ResolvePath("show.json"));
        Assert.Equal(Path.GetFullPath("profiles/a.json"), AppConfig.ResolvePath("profiles/a.json"));
        Assert.Equal(AppConfig.DefaultConfigPath, AppConfig.ResolvePath(""));
    }

    [Fact]
    public void Tracker_FollowsClustersAndReusesTheIdsOfDeadTracks()
    {
        var tracker = new TrackManager();
        // Kalman 0 is asserted to leave a track exactly at its last cluster; a move of 30 mm is
        // inside MaxMoveMm 100, so the cluster at (30, 0) keeps id 1.
        tracker.SetSettings(new TrackerSettings { Kalman = 0, MaxMoveMm = 100, DeathFrames = 1 });
        tracker.Update(new List<Cluster> { At(0, 0), At(500, 0) }, 0.02, 20);
        tracker.Update(new List<Cluster> { At(30, 0), At(500, 0) }, 0.02, 40);
        Assert.Equal(new[] { 1, 2 }, tracker.GetTracks().Select(t => t.Id));
        Assert.True(tracker.GetTracks()[0].estimate.DistanceTo(new Vec2(30, 0)) < 1e-9);

        // Two frames without a cluster near (30, 0) remove track 1 with DeathFrames 1, and the new
        // cluster at (-900, 0) then takes the freed id 1, listed after track 2.
        tracker.Update(new List<Cluster> { At(500, 0) }, 0.02, 60);
        tracker.Update(new List<Cluster> { At(500, 0) }, 0.02, 80);
        Assert.Equal(new[] { 2 }, tracker.GetTracks().Select(t => t.Id));
        tracker.Update(new List<Cluster> { At(500, 0), At(-900, 0) }, 0.02, 100);
        Assert.Equal(new[] { 2, 1 }, tracker.GetTracks().Select(t => t.Id));
    }

    [Fact]
    public void ClusterDetector_SplitsOnGapsAndDropsSmallClusters()
    {
        // The frame starts at step 540, so sample i is step 540 + i; steps 545–547 read 0, a gap
        // of 3 steps, more than MaxGapSteps 2.
        var settings = SensorPresets.ForModel("").GetScanSettings();
        var samples = new int[21];
        for (int i = 0; i < 5; i++) samples[i] = 1000;        // a cluster of 5
        for (int i = 8; i < 13; i++) samples[i] = 1000;       // a step gap splits it off
        samples[13] = 1400;                                   // a range jump: a single point, too small
        var clusters = new ClusterDetector().Detect(new SampleFrame(540, samples), settings,
            new ClusterOptions { MaxGapSteps = 2, MaxGapMm = 50, MinClusterPoints = 2 });
        Assert.Equal(2, clusters.Count);
        Assert.Equal((540, 544), (clusters[0].FirstIndex, clusters[0].LastIndex));
        Assert.Equal((548, 552), (clusters[1].FirstIndex, clusters[1].LastIndex));
        // A centroid within 20 mm of (0, 1000) means steps 540–544 point close to straight ahead
        // in this preset.
        Assert.True(clusters[0].Centroid.DistanceTo(new Vec2(0, 1000)) < 20);
    }

    /// <summary>
    /// Only MeanPoint and Diameter are set, which is all the tracker test uses.
    /// </summary>
    private static Cluster At(double x, double y) => new() { MeanPoint = new Vec2(x, y), Diameter = 20 };
}
