using System.Buffers.Binary;
using System.Text;

namespace LaserTrack.Processing;

/// <summary>An OSC 1.0 message: address, type tags and big-endian arguments.</summary>
public sealed class OscMessage
{
    private readonly string _address;
    private readonly StringBuilder _tags = new StringBuilder(",");
    private readonly List<byte> _args = new List<byte>();

    public OscMessage(string address)
    {
        _address = address;
    }

    public OscMessage Add(string value)
    {
        _tags.Append('s');
        AppendString(_args, value);
        return this;
    }

    public OscMessage Add(int value) => Add('i', value);

    public OscMessage Add(float value) => Add('f', BitConverter.SingleToInt32Bits(value));

    private OscMessage Add(char tag, int bits)
    {
        _tags.Append(tag);
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, bits);
        _args.AddRange(b.ToArray());
        return this;
    }

    public byte[] Build()
    {
        var bytes = new List<byte>();
        AppendString(bytes, _address);
        AppendString(bytes, _tags.ToString());
        bytes.AddRange(_args);
        return bytes.ToArray();
    }

    /// <summary>A string ended by NUL and padded with NULs to a multiple of 4 bytes.</summary>
    private static void AppendString(List<byte> bytes, string value)
    {
        bytes.AddRange(Encoding.UTF8.GetBytes(value));
        do bytes.Add(0); while (bytes.Count % 4 != 0);
    }
}

/// <summary>An OSC bundle with the time tag 1 (at once).</summary>
public sealed class OscBundle
{
    private readonly List<OscMessage> _messages = new List<OscMessage>();

    public void Add(OscMessage message) => _messages.Add(message);

    public byte[] Build()
    {
        var bytes = new List<byte>(Encoding.ASCII.GetBytes("#bundle\0"));
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(b, 1);
        bytes.AddRange(b.ToArray());
        foreach (var message in _messages)
        {
            byte[] data = message.Build();
            BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
            bytes.AddRange(b.Slice(0, 4).ToArray());
            bytes.AddRange(data);
        }
        return bytes.ToArray();
    }
}
