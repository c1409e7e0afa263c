/*
 * Tests for the tracking engine's input sources: simulated sensors, a local TCP scanner server and
 * the reply codec. Each engine test builds a config, starts processors with ProcessAsync and
 * watches FrameReady, OnStatus or processor state. Frames arrive asynchronously, so tests either
 * poll with Helpers.WaitUntil or wait a fixed delay before asserting.
 */
using Configuration;
using LaserTrack.Processing;
using ScipLidar;
using Xunit;

namespace LaserTrack.Tests;

public class SourceTests
{
    [Fact]
    public async Task Simulator_TwoFusedSensorsGiveTheObjectsOnceOnTheirScreen()
    {
        using var engine = new TrackEngine(Helpers.SimulatorConfig(2, 0, 1));
        Recording? last = null;
        engine.FrameReady += r => last = r;
        await engine.ProcessAsync(0, default);
        await engine.ProcessAsync(1, default);
        Assert.Equal(Status.Running, engine.GetProcessor(1)!.GetState());

        // Wait for at least two tracks on screen 0, then give the second sensor 500 ms more;
        // exactly two tracks with distinct ids shows the two sensors' views were merged rather
        // than doubled.
        Assert.True(await Helpers.WaitUntil(() => last?.Tracks.Count(t => t.Screen == 0) >= 2));
        await Task.Delay(500);
        var tracks = last!.Tracks;
        Assert.Equal(2, tracks.Count);
        Assert.All(tracks, t => Assert.Equal(0, t.Screen));
        Assert.Equal(2, tracks.Select(t => t.Id).Distinct().Count());
    }

    [Fact]
    public async Task Simulator_ScreensOnlyTakeTheirSensorsAndZonesMask()
    {
        var config = Helpers.SimulatorConfig(2, 1);
        // The asserts expect every track on screen 1, the screen that takes only sensor 0.
        config.Screens.Add(new ScreenConfig { CenterY = 1850, WidthMm = 1800, HeightMm = 700, SensorIndices = { 0 } });
        // The exclusion box spans X from -1000 to 0 and Y from 1150 to 2150, so sensor 0 contacts
        // left of X = 0 in that band are masked and every surviving track must have X > 0.
        config.Zones.Add(new SensorZone { Mode = ZoneMode.Exclusion, CenterX = -500, CenterY = 1650, WidthMm = 1000, HeightMm = 1000, Sensors = { 0 } });
        using var engine = new TrackEngine(config);
        var seen = new List<Track2>();
        // Frames are handled apart from the test's own code, so the handler and the assertions
        // share this list under one lock.
        engine.FrameReady += r => { lock (seen) seen.AddRange(r.Tracks); };
        await engine.ProcessAsync(0, default);
        await Task.Delay(1500);
        lock (seen)
        {
            Assert.NotEmpty(seen);
            Assert.All(seen, t => Assert.Equal(1, t.Screen));
            Assert.All(seen, t => Assert.True(t.Position.X > 0, t.Position.ToString()));
        }
    }

    [Fact]
    public async Task Reconnect_AfterADropThenStopLeavesItIdle()
    {
        using var engine = new TrackEngine(Helpers.SimulatorConfig(1));
        int started = 0;
        // Counts "simulator started" status messages with Interlocked; the reads below use
        // Volatile.Read to match.
        engine.OnStatus += (message, _) => { if (message.EndsWith("simulator started")) Interlocked.Increment(ref started); };
        await engine.ProcessAsync(0, default);
        var loop = engine.GetProcessor(0)!;
        var first = loop.Transport;

        ((SimulatedSensor)first!).SimulateDrop("dropped");
        // The drop moves the loop to Stopping at once, before any reconnect runs.
        Assert.Equal(Status.Stopping, loop.GetState());
        Assert.True(await Helpers.WaitUntil(() => loop.GetState() == Status.Running));
        // A reconnect replaces the transport rather than restarting the old one.
        Assert.NotSame(first, loop.Transport);
        Assert.True(await Helpers.WaitUntil(() => loop.Result != null));
        int logged = Volatile.Read(ref started);
        // Restarting the replaced feed must add no "simulator started" message, which shows its
        // status no longer reaches the engine.
        await first!.StartAsync(default);   // the dropped feed's log is no longer the loop's
        first.Dispose();
        Assert.Equal(logged, Volatile.Read(ref started));

        // After StopProcessor, the 1200 ms wait must end with the loop Idle and its transport
        // cleared, so no reconnect starts after the stop.
        engine.StopProcessor(0);
        await Task.Delay(1200);
        Assert.Equal(Status.Idle, loop.GetState());
        Assert.Null(loop.Transport);
    }

    [Fact]
    public async Task Reconnect_TheWatchdogRestartsASilentSensor()
    {
        using var engine = new TrackEngine(Helpers.SimulatorConfig(1));
        await engine.ProcessAsync(0, default);
        var loop = engine.GetProcessor(0)!;
        var first = loop.Transport!;
        // Disposing raises no fault, so only a watchdog that notices the missing frames can move
        // the loop to Stopping, here within 5000 ms.
        first.Dispose();   // frames stop, no fault is raised
        Assert.True(await Helpers.WaitUntil(() => loop.GetState() == Status.Stopping, 5000));
        Assert.True(await Helpers.WaitUntil(() => loop.GetState() == Status.Running && loop.Transport != first));
    }

    [Fact]
    public async Task Reconnect_OffLeavesAFaultedSensor()
    {
        var config = Helpers.SimulatorConfig(1);
        // With reconnects off, a drop leaves the processor Faulted instead of restarting it.
        config.AutoReconnect = false;
        using var engine = new TrackEngine(config);
        await engine.ProcessAsync(0, default);
        ((SimulatedSensor)engine.GetProcessor(0)!.Transport!).SimulateDrop("dropped");
        await Task.Delay(1500);
        Assert.Equal(Status.Faulted, engine.GetProcessor(0)!.GetState());
    }

    [Fact]
    public async Task Ethernet_ContactsLieWhereTheScannersObjectsStandOnTheStage()
    {
        var objects = new List<(Vec2, double)> { (new Vec2(0, 1000), 40), (new Vec2(-400, 1200), 40) };
        // Port 0 lets the OS pick a free port, which is read back through scanner.Port; each
        // object is a centre plus the value 40.
        using var scanner = new ScipLidarServer(0, objects);
        var config = new AppConfig();
        // the serial model's preset: the contacts lie right only with the geometry that PP reads from the scanner
        var sensor = new SensorConfig { SensorType = Alignment.Center, ModelPreset = SensorPresets.All[2].GetName(), Host = "127.0.0.1", TcpPort = scanner.Port, PosX = 500, PosY = 200, RotationDeg = 90 };
        config.Sensors.Add(sensor);
        config.Output.TuioEnabled = false;
        using var engine = new TrackEngine(config.Normalize());
        Recording? last = null;
        engine.FrameReady += r => last = r;
        await engine.ProcessAsync(0, default);
        Assert.Equal(Status.Running, engine.GetProcessor(0)!.GetState());
        var geometry = engine.GetProcessor(0)!.geometry;
        // The processor's geometry must match the values the server reports.
        Assert.Equal((0, 1080, 1440), (geometry.FirstStep, geometry.LastStep, geometry.StepsPerRevolution));

        Assert.True(await Helpers.WaitUntil(() => last?.Tracks.Count == 2));
        foreach (var (centre, _) in objects)
        {
            // TransformPoint places each scanner-local centre on the stage using the sensor's
            // position (500, 200) and 90° rotation; a track within 50 of it counts as a match.
            Vec2 expected = sensor.TransformPoint(centre);
            Assert.Contains(last!.Tracks, t => t.Position.DistanceTo(expected) < 50);
        }
    }

    [Fact]
    public async Task Ethernet_NoScannerFailsTheStart()
    {
        var config = new AppConfig { AutoReconnect = false };
        // The server is opened only to get a free port and then closed, so the connection attempt
        // finds nothing listening.
        using var scanner = new ScipLidarServer(0, new List<(Vec2, double)>());
        int port = scanner.Port;
        scanner.Dispose();
        config.Sensors.Add(new SensorConfig { SensorType = Alignment.Center, Host = "127.0.0.1", TcpPort = port });
        using var engine = new TrackEngine(config.Normalize());
        await Assert.ThrowsAnyAsync<Exception>(() => engine.ProcessAsync(0, default));
        Assert.Equal(Status.Faulted, engine.GetProcessor(0)!.GetState());
    }

    [Fact]
    public void FrameCodec_DecodesScip2Replies()
    {
        // Enc3 splits a value into three 6-bit groups, each offset by 48; for 1234 the groups are
        // 0, 19 and 18, giving "0CB". DecodeTriplet reads it back from offset 1.
        Assert.Equal(1234, FrameCodec.DecodeTriplet("x" + Enc3(1234), 1));
        var values = Enumerable.Range(0, 22).Select(i => 100 + i * 37).ToArray();
        // 22 values make 66 characters, split across two data lines of 64 and 2 characters.
        string data = string.Concat(values.Select(Enc3));
        var reply = new List<string> { "MD0000108001000", "99b", "0000?", data[..64] + "S", data[64..] + "S" };
        Assert.Equal(values, FrameCodec.DecodeSamples(reply, 3));
        Assert.Equal("99", FrameCodec.ReadShortTag(reply));
        // Without the data lines, DecodeSamples returns null.
        Assert.Null(FrameCodec.DecodeSamples(reply.Take(3).ToList(), 3));
        // Per the expected string, 44 and 725 become four digits each and the remaining arguments
        // become "01", "0" and "00".
        Assert.Equal("MD0044072501000\n", FrameCodec.BuildCommand(44, 725, 1, 0, 0));
    }

    private static string Enc3(int v) => new(new[] { (char)(48 + ((v >> 12) & 63)), (char)(48 + ((v >> 6) & 63)), (char)(48 + (v & 63)) });
}
