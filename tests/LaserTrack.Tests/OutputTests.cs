/*
 * End-to-end output tests: each runs a TrackEngine on the one-sensor simulator profile from
 * Helpers, or a RecordOutput directly, and checks what arrives on a loopback UDP receiver or in
 * the touch-injection log. They cover TUIO bundles, raw OSC messages, touch down, update and up
 * flags, the demo gate's limit on live time and one failing output beside a working one.
 */
using System.Net;
using Configuration;
using LaserTrack.Processing;
using Xunit;

namespace LaserTrack.Tests;

public class OutputTests
{
    [Fact]
    public async Task Tuio_SendsBundlesWithAliveSetAndRisingFseq()
    {
        using var udp = Helpers.Receiver(out int port);
        var config = Helpers.SimulatorConfig(1);
        config.Output.TuioEnabled = true;
        config.Output.TuioHost = "127.0.0.1";
        config.Output.TuioPort = port;
        using var engine = new TrackEngine(config);
        await engine.ProcessAsync(0, default);

        int lastFseq = 0;
        var remote = new IPEndPoint(IPAddress.Any, 0);
        // Up to 500 datagrams are read until one lists two alive contacts, the simulator's two
        // objects; each datagram must have a rising frame number in its last message, set messages
        // in the order of the alive ids and positions in 0–1.
        for (int received = 0; received < 500; received++)
        {
            var messages = Helpers.ParseOsc(udp.Receive(ref remote));
            Assert.All(messages, m => Assert.Equal("/tuio/2Dcur", m.Address));
            Assert.Equal(new object[] { "source", config.Output.TuioSource }, messages[0].Args);
            int fseq = (int)messages[^1].Args[1];
            Assert.True(fseq > lastFseq);
            lastFseq = fseq;
            var alive = messages.Single(m => (string)m.Args[0] == "alive").Args.Skip(1).Cast<int>().ToList();
            var sets = messages.Where(m => (string)m.Args[0] == "set").ToList();
            Assert.Equal(alive, sets.Select(m => (int)m.Args[1]));
            Assert.All(sets, m => Assert.InRange((float)m.Args[2], 0f, 1f));
            Assert.All(sets, m => Assert.InRange((float)m.Args[3], 0f, 1f));
            if (alive.Count == 2) return;
        }
        Assert.Fail("no contacts arrived");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RawOsc_SendsAMessageAContactAtTheAddressTemplate(bool bundled)
    {
        using var udp = Helpers.Receiver(out int port);
        using var output = new RecordOutput(new OutputConfig { RawOscPort = port, RawOscAddress = "/p/{id}", RawOscBundled = bundled });
        // The expected arguments show the first two values arriving as ints and the rest as
        // floats; bundled, both messages share one datagram, otherwise each has its own.
        output.Write(new[] { new LaserPath(3, 1, 0.25, 0.5, 0.1, -0.1, 40), new LaserPath(7, 0, 0.75, 0.5, 0, 0, 30) });

        var remote = new IPEndPoint(IPAddress.Any, 0);
        var messages = Helpers.ParseOsc(udp.Receive(ref remote));
        if (!bundled) messages.AddRange(Helpers.ParseOsc(udp.Receive(ref remote)));
        else Assert.Equal(2, messages.Count);
        Assert.Equal(new[] { "/p/3", "/p/7" }, messages.Select(m => m.Address));
        Assert.Equal(new object[] { 3, 1, 0.25f, 0.5f, 0.1f, -0.1f, 40f }, messages[0].Args);
    }

    [Fact]
    public async Task Touch_GoesDownUpdatesAndUpInsideTheScreensPixels()
    {
        string log = Path.Combine(Directory.GetCurrentDirectory(), "touch-injection.log");
        // The log is deleted first so lines from an earlier run are not counted.
        File.Delete(log);
        var config = Helpers.SimulatorConfig(1);
        config.Output.TouchEnabled = true;
        using (var engine = new TrackEngine(config))
        {
            await engine.ProcessAsync(0, default);
            Assert.True(await Helpers.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length > 20));
            // The processor is stopped and the engine disposed before the log is read, since the
            // last line of every contact is expected to carry the up flag.
            engine.StopProcessor(0);
            await Task.Delay(1000);
        }
        var lines = File.ReadAllLines(log).Select(l => l.Split(' ')).ToList();
        foreach (var contact in lines.GroupBy(l => l[0]))
        {
            // Each line is read as id, x, y and hexadecimal flags: 0x10000 marks down, 0x20000
            // update and 0x40000 up.
            var flags = contact.Select(l => Convert.ToInt32(l[3], 16)).ToList();
            Assert.NotEqual(0, flags[0] & 0x10000);               // down
            Assert.NotEqual(0, flags[^1] & 0x40000);              // up
            Assert.All(flags.Skip(1).SkipLast(1), f => Assert.NotEqual(0, f & 0x20000));   // updates
            Assert.All(contact, l => Assert.InRange(int.Parse(l[1]), 0, 800));
            Assert.All(contact, l => Assert.InRange(int.Parse(l[2]), 0, 600));
        }
        Assert.Contains(lines, l => Convert.ToInt32(l[3], 16) == 0x20006);
    }

    [Fact]
    public void DemoGate_CountsLiveTimeOnly()
    {
        var gate = new Debouncer(new LicenseManager());
        // Seconds passed while not live are not counted, so even more than the limit leaves the
        // gate valid and off.
        gate.SetLiveState(false, LicenseManager.GetTimeoutSeconds() + 1);
        Assert.True(gate.Valid() && gate.IsOff());
        gate.SetLiveState(true, LicenseManager.GetTimeoutSeconds() - 1);
        Assert.True(gate.Valid());
        // Live time adds up: (limit - 1) + 1 reaches the limit, turning the gate on and invalid.
        gate.SetLiveState(true, 1);
        Assert.True(gate.IsOn());
        Assert.False(gate.Valid());
    }

    [Fact]
    public async Task DemoGate_PastTheLimitTuioCarriesNoContacts()
    {
        using var udp = Helpers.Receiver(out int port);
        var config = Helpers.SimulatorConfig(1);
        config.Output.TuioEnabled = true;
        config.Output.TuioPort = port;
        var gate = new Debouncer(new LicenseManager());
        // The gate is past its limit before the engine starts; the engine still reports two
        // tracks, but TUIO carries an empty alive list and no set messages.
        gate.Update(true, LicenseManager.GetTimeoutSeconds());
        using var engine = new TrackEngine(config) { Monitor = gate };
        await engine.ProcessAsync(0, default);
        Recording? last = null;
        // Subscribing after ProcessAsync is fine, as WaitUntil polls for a later frame with two
        // tracks.
        engine.FrameReady += r => last = r;
        Assert.True(await Helpers.WaitUntil(() => last?.Tracks.Count == 2));

        var remote = new IPEndPoint(IPAddress.Any, 0);
        for (int i = 0; i < 20; i++)
        {
            var messages = Helpers.ParseOsc(udp.Receive(ref remote));
            Assert.Equal(new object[] { "alive" }, messages.Single(m => (string)m.Args[0] == "alive").Args);
            Assert.DoesNotContain(messages, m => (string)m.Args[0] == "set");
        }
    }

    [Fact]
    public async Task FailingOutput_IsReportedOnceWhileTheOthersGoOn()
    {
        using var udp = Helpers.Receiver(out int port);
        var config = Helpers.SimulatorConfig(1);
        using var engine = new TrackEngine(config);
        var errors = new List<string>();
        engine.OnStatus += (message, isError) => { if (isError) lock (errors) errors.Add(message); };
        config.Output.TuioEnabled = true;
        // A .invalid name never resolves, so the TUIO output fails while raw OSC on the local port
        // keeps sending.
        config.Output.TuioHost = "no-such-host.invalid";
        config.Output.RawOscEnabled = true;
        config.Output.RawOscPort = port;
        // The outputs are changed after the engine was built, so ApplyOutputs is what makes it use
        // them.
        engine.ApplyOutputs();
        await engine.ProcessAsync(0, default);

        var remote = new IPEndPoint(IPAddress.Any, 0);
        for (int i = 0; i < 20; i++) Assert.NotEmpty(Helpers.ParseOsc(udp.Receive(ref remote)));
        // Twenty raw OSC datagrams pass while exactly one TUIO error is reported.
        lock (errors) Assert.Single(errors, e => e.Contains("TUIO"));
    }
}
