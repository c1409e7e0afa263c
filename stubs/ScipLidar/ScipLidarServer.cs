// Stand-in for a SCIP2 laser scanner on Ethernet (a device, which is not rebuilt here).
// It listens on 127.0.0.1, answers SCIP2.0, VV, PP, MD and QT with the geometry of one of
// SensorPresets' Ethernet models, and casts each scan's rays against fixed round objects.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Configuration;
using LaserTrack.Processing;

namespace ScipLidar;

public sealed class ScipLidarServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly IReadOnlyList<(Vec2 Center, double Radius)> _objects;
    private readonly ScanSettings _geometry = SensorPresets.All
        .First(p => p.GetName().Contains(StringCodec.Decode("Hy80OCwxBRU="))).GetScanSettings();
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    /// <summary>Objects as centre and radius in sensor mm; port 0 takes a free port.</summary>
    public ScipLidarServer(int port, IReadOnlyList<(Vec2 Center, double Radius)> objects)
    {
        _objects = objects;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var sendLock = new SemaphoreSlim(1);
        CancellationTokenSource? scanning = null;

        async Task Send(string text)
        {
            await sendLock.WaitAsync();
            try { await stream.WriteAsync(Encoding.ASCII.GetBytes(text)); }
            finally { sendLock.Release(); }
        }

        try
        {
            string? command;
            while ((command = await reader.ReadLineAsync(_cts.Token)) != null)
            {
                if (command.Length == 0) continue;
                string reply = command + "\n" + Line("00");
                if (command == "VV")
                    reply += Line("VEND:stand-in", ";") + Line("PROD:SCIP2 stand-in", ";") + Line("PROT:SCIP 2.0", ";");
                else if (command == "PP")
                    reply += Line($"DMIN:{_geometry.MinRange}", ";") + Line($"DMAX:{_geometry.MaxRange}", ";") + Line($"ARES:{_geometry.StepsPerRevolution}", ";")
                           + Line($"AMIN:{_geometry.FirstStep}", ";") + Line($"AMAX:{_geometry.LastStep}", ";") + Line($"AFRT:{_geometry.FrontStep}", ";")
                           + Line($"SCAN:{60000 / _geometry.PollIntervalMs}", ";");
                else if (command.StartsWith("MD") && command.Length >= 15)
                {
                    scanning?.Cancel();
                    scanning = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    // A real SCIP2 device reads MD's cluster-count, interval and scan-count fields
                    // and stops after the requested number of scans unless that number is zero;
                    // this stub ignores them, sends one range per step and keeps scanning until
                    // QT, a new MD or disconnect.
                    int first = int.Parse(command.Substring(2, 4)), last = int.Parse(command.Substring(6, 4));
                    await Send(reply + "\n");
                    _ = Task.Run(() => ScanLoop(command, first, last, Send, scanning.Token));
                    continue;
                }
                else if (command == "QT")
                    scanning?.Cancel();
                else if (command != "SCIP2.0")
                    reply = command + "\n" + Line("0E");
                await Send(reply + "\n");
            }
        }
        catch { }
        scanning?.Cancel();
    }

    private async Task ScanLoop(string echo, int first, int last, Func<string, Task> send, CancellationToken ct)
    {
        var geometry = _geometry.Clone();
        geometry.FirstStep = first;
        geometry.LastStep = last;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int[] ranges = SimulatedSensor.CastRanges(geometry, _objects);
                var data = new StringBuilder();
                foreach (int range in ranges) data.Append(Encode(range, 3));
                var scan = new StringBuilder(echo + "\n" + Line("99") + Line(Encode(Environment.TickCount & 0xFFFFFF, 4)));
                for (int i = 0; i < data.Length; i += 64)
                    scan.Append(Line(data.ToString(i, Math.Min(64, data.Length - i))));
                await send(scan.Append('\n').ToString());
                await Task.Delay(_geometry.PollIntervalMs, ct);
            }
        }
        catch { }
    }

    /// <summary>A reply line: the text, the end mark (a parameter line's ';', not summed), its SCIP2 sum character and a line feed.</summary>
    private static string Line(string text, string end = "")
    {
        int sum = 0;
        foreach (char c in text) sum += c;
        return text + end + (char)((sum & 0x3F) + 0x30) + "\n";
    }

    /// <summary>A value in SCIP2's 6-bit characters.</summary>
    private static string Encode(int value, int chars)
    {
        var text = new char[chars];
        for (int i = chars - 1; i >= 0; i--, value >>= 6) text[i] = (char)((value & 0x3F) + 0x30);
        return new string(text);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
