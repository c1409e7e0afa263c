/*
 * Shared test helpers: build a one-screen simulator profile, poll a condition until a deadline,
 * open a loopback UDP receiver on a free port and parse OSC datagrams into addresses and argument
 * lists. The assembly attribute runs tests one at a time, so tests that start engines, bind
 * sockets or write the touch log do not overlap.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Configuration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LaserTrack.Tests;

static class Helpers
{
    /// <summary>A profile as SelfTest sets it up: simulated sensors at the origin, a screen 1.5-2.2 m ahead with the given sensors.</summary>
    public static AppConfig SimulatorConfig(int sensors, params int[] screenSensors)
    {
        var config = new AppConfig();
        for (int i = 0; i < sensors; i++) config.Sensors.Add(new SensorConfig { Name = "S" + i });
        // The screen spans x from -900 to 900 and y from 1500 to 2200 (1850 ± 350), with the
        // requested sensors listed on it.
        config.Screens.Add(new ScreenConfig { CenterY = 1850, WidthMm = 1800, HeightMm = 700, PixelW = 800, PixelH = 600, SensorIndices = screenSensors.ToList() });
        config.Detection.MaxRangeMm = 1950;
        config.Output.TuioEnabled = false;
        return config.Normalize();
    }

    public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 8000)
    {
        // The deadline is checked only after the condition fails, so a condition that turns true
        // at the deadline still returns true; polling is every 20 ms.
        long until = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > until) return false;
            await Task.Delay(20);
        }
        return true;
    }

    public static UdpClient Receiver(out int port)
    {
        // Port 0 takes a free port; the 5 s receive timeout makes Receive throw instead of
        // blocking a test forever when nothing arrives.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 5000;
        port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        return udp;
    }

    /// <summary>The messages of a datagram (a bundle or a single message): address and arguments.</summary>
    public static List<(string Address, List<object> Args)> ParseOsc(byte[] data)
    {
        var messages = new List<(string, List<object>)>();
        // A bundle is "#bundle\0" plus an 8-byte time tag, so elements start at 16; each is a
        // big-endian size followed by that many bytes, parsed recursively, so nested bundles
        // flatten into one list.
        if (data.Length >= 16 && Encoding.ASCII.GetString(data, 0, 8) == "#bundle\0")
        {
            for (int p = 16; p + 4 <= data.Length;)
            {
                int size = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(p));
                messages.AddRange(ParseOsc(data.AsSpan(p + 4, size).ToArray()));
                p += 4 + size;
            }
            return messages;
        }
        int q = 0;
        string address = ReadString(data, ref q);
        var args = new List<object>();
        // The type-tag string starts with ',' which Skip(1) drops; 's' reads a padded string, 'i'
        // a big-endian int, and any other tag is read as a 4-byte float.
        foreach (char tag in ReadString(data, ref q).Skip(1))
        {
            if (tag == 's') { args.Add(ReadString(data, ref q)); continue; }
            args.Add(tag == 'i' ? BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(q)) : (object)BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(q)));
            q += 4;
        }
        messages.Add((address, args));
        return messages;
    }

    private static string ReadString(byte[] data, ref int p)
    {
        int end = Array.IndexOf(data, (byte)0, p);
        string s = Encoding.UTF8.GetString(data, p, end - p);
        // OSC strings end in a zero byte and are padded to a multiple of 4: "/p/3" has its zero at
        // 4, so the next field starts at (4 + 4) & ~3 = 8; "/ab" has it at 3, giving 4.
        p = (end + 4) & ~3;
        return s;
    }
}
