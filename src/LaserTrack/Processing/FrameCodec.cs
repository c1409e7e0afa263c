using System.Text;

namespace LaserTrack.Processing;

/// <summary>SCIP2.0 codec: the 6-bit character encoding of the replies and the MD command.</summary>
public static class FrameCodec
{
    /// <summary>Three characters of 6 bits each, every one less 0x30.</summary>
    public static int DecodeTriplet(string text, int offset)
        => ((text[offset] - 0x30) << 12) | ((text[offset + 1] - 0x30) << 6) | (text[offset + 2] - 0x30);

    /// <summary>The data lines after the header lines, each less its sum character, decoded 3 characters a value; null without data lines.</summary>
    public static int[]? DecodeSamples(IReadOnlyList<string> lines, int headerLines)
    {
        if (lines.Count <= headerLines) return null;
        var data = new StringBuilder();
        for (int i = headerLines; i < lines.Count; i++)
        {
            if (lines[i].Length > 0) data.Append(lines[i], 0, lines[i].Length - 1);
        }
        string text = data.ToString();
        var samples = new int[text.Length / 3];
        for (int i = 0; i < samples.Length; i++) samples[i] = DecodeTriplet(text, i * 3);
        return samples;
    }

    /// <summary>The two-character status at the start of the reply's second line.</summary>
    public static string ReadShortTag(IReadOnlyList<string> lines)
        => lines.Count > 1 && lines[1].Length >= 2 ? lines[1].Substring(0, 2) : "";

    public static string BuildCommand(int start, int end, int cluster, int interval, int count)
        => $"MD{start:D4}{end:D4}{cluster:D2}{interval:D1}{count:D2}\n";
}
