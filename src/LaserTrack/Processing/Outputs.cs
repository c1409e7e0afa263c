using System.Net;
using System.Net.Sockets;
using Configuration;

namespace LaserTrack.Processing;

/// <summary>An output that the engine writes the mapped contacts to each tick.</summary>
public interface IReportSink : IDisposable
{
    void Write(IReadOnlyList<LaserPath> paths);

    /// <summary>The name that the output's status lines show.</summary>
    string Label();
}

/// <summary>Sends datagrams to a host (empty: this machine) and port of the output settings.</summary>
public abstract class UdpOutput : IReportSink
{
    private readonly UdpClient _udp = new UdpClient();
    private IPEndPoint? _target;
    private Exception? _targetError;

    public abstract string Label();

    public abstract void Write(IReadOnlyList<LaserPath> paths);

    /// <summary>Resolves the target once; a failure is thrown by each send until the settings change.</summary>
    protected void SetTarget(string host, int port)
    {
        _target = null;
        _targetError = null;
        try
        {
            IPAddress address = string.IsNullOrWhiteSpace(host)
                ? IPAddress.Loopback
                : Dns.GetHostAddresses(host.Trim()).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _target = new IPEndPoint(address, port);
        }
        catch (Exception ex)
        {
            _targetError = ex;
        }
    }

    protected void Send(byte[] datagram)
    {
        if (_target == null) throw new IOException(_targetError?.Message ?? "no target", _targetError);
        _udp.Send(datagram, datagram.Length, _target);
    }

    public void Dispose() => _udp.Dispose();
}

/// <summary>TUIO 1.1 over UDP, the /tuio/2Dcur profile: one bundle a tick.</summary>
public sealed class ZoneOutput : UdpOutput
{
    private const string Profile = "/tuio/2Dcur";
    private string _source = "";
    private int _frame;

    public ZoneOutput(OutputConfig config)
    {
        SetConfig(config);
    }

    public void SetConfig(OutputConfig config)
    {
        SetTarget(config.TuioHost, config.TuioPort);
        _source = config.TuioSource;
    }

    public override string Label() => "TUIO";

    public override void Write(IReadOnlyList<LaserPath> paths)
    {
        var bundle = new OscBundle();
        bundle.Add(new OscMessage(Profile).Add("source").Add(_source));
        var alive = new OscMessage(Profile).Add("alive");
        foreach (var path in paths) alive.Add(path.Id);
        bundle.Add(alive);
        foreach (var path in paths)
            bundle.Add(new OscMessage(Profile).Add("set").Add(path.Id)
                .Add((float)path.X).Add((float)path.Y).Add((float)path.VX).Add((float)path.VY).Add(0f));
        bundle.Add(new OscMessage(Profile).Add("fseq").Add(++_frame));
        Send(bundle.Build());
    }
}

/// <summary>Raw OSC over UDP: a message a contact at the address template, in one bundle a tick or a datagram each.</summary>
public sealed class RecordOutput : UdpOutput
{
    private const string DefaultAddress = "/touch";
    private string _address = DefaultAddress;
    private bool _bundled;

    public RecordOutput(OutputConfig config)
    {
        SetConfig(config);
    }

    public void SetConfig(OutputConfig config)
    {
        SetTarget(config.RawOscHost, config.RawOscPort);
        _address = string.IsNullOrWhiteSpace(config.RawOscAddress) ? DefaultAddress : config.RawOscAddress.Trim();
        _bundled = config.RawOscBundled;
    }

    public override string Label() => "OSC";

    public override void Write(IReadOnlyList<LaserPath> paths)
    {
        if (paths.Count == 0) return;
        var bundle = new OscBundle();
        foreach (var path in paths)
        {
            var message = new OscMessage(_address.Replace("{id}", path.Id.ToString()))
                .Add(path.Id).Add(path.Screen)
                .Add((float)path.X).Add((float)path.Y).Add((float)path.VX).Add((float)path.VY).Add((float)path.Size);
            if (_bundled) bundle.Add(message);
            else Send(message.Build());
        }
        if (_bundled) Send(bundle.Build());
    }
}
