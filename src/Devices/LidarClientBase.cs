using System.Globalization;
using System.Text;
using Configuration;
using LaserTrack.Processing;

namespace Devices
{
    /// <summary>
    /// SCIP2 client over the stream that a link opens: reads the scanner's parameters (PP), starts
    /// continuous measurement (MD) and raises a frame for each scan.
    /// </summary>
    public abstract class LidarClientBase : ISensorFeed
    {
        private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);

        protected bool resetOnConnect;
        private readonly ScanSettings settings;
        private readonly CancellationTokenSource readCts = new CancellationTokenSource();
        private Stream? stream;
        private StreamReader? reader;
        private volatile bool disposed;

        public event Action<SampleFrame>? FrameReceived;
        public event Action<string>? MessageReceived;
        public event Action<string, bool>? LogReceived;

        protected LidarClientBase(ScanSettings settings)
        {
            this.settings = settings;
        }

        protected abstract Task<Stream?> OpenStreamAsync(CancellationToken ct);

        protected abstract void CloseConnection();

        protected void RaiseStatusChanged(string text, bool isError) => LogReceived?.Invoke(text, isError);

        public ScanSettings GetScanSettings() => settings;

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            handshake.CancelAfter(HandshakeTimeout);
            var ct = handshake.Token;

            stream = await OpenStreamAsync(ct) ?? throw new IOException("SCIP2: no stream");
            reader = new StreamReader(stream, Encoding.ASCII);

            if (resetOnConnect)
                await RequestAsync("SCIP2.0\n", ct);

            ReadParameters(await RequestAsync("PP\n", ct));

            string md = FrameCodec.BuildCommand(settings.FirstStep, settings.LastStep, 1, 0, 0);
            string status = FrameCodec.ReadShortTag(await RequestAsync(md, ct));
            if (status != "00")
                throw new IOException($"SCIP2: MD refused ({status})");

            _ = Task.Run(ReadLoop);
        }

        private async Task<List<string>> RequestAsync(string command, CancellationToken ct)
        {
            await stream!.WriteAsync(Encoding.ASCII.GetBytes(command), ct).AsTask().WaitAsync(ct);
            return await ReadReplyAsync(ct).WaitAsync(ct)
                ?? throw new IOException("SCIP2: connection closed");
        }

        /// <summary>One reply: its lines up to the empty line that ends it; null at the end of the stream.</summary>
        private async Task<List<string>?> ReadReplyAsync(CancellationToken ct)
        {
            var lines = new List<string>();
            while (true)
            {
                string? line = await reader!.ReadLineAsync(ct);
                if (line == null) return null;
                if (line.Length == 0)
                {
                    if (lines.Count > 0) return lines;
                    continue;
                }
                lines.Add(line);
            }
        }

        private void ReadParameters(List<string> lines)
        {
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                int end = colon < 0 ? -1 : line.IndexOf(';', colon);
                if (end < 0) continue;
                if (!int.TryParse(line.AsSpan(colon + 1, end - colon - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    continue;
                switch (line.Substring(0, colon))
                {
                    case "DMIN": settings.MinRange = value; break;
                    case "DMAX": settings.MaxRange = value; break;
                    case "ARES": settings.StepsPerRevolution = value; break;
                    case "AMIN": settings.FirstStep = value; break;
                    case "AMAX": settings.LastStep = value; break;
                    case "AFRT": settings.FrontStep = value; break;
                    case "SCAN": if (value > 0) settings.PollIntervalMs = 60000 / value; break;
                }
            }
        }

        private async Task ReadLoop()
        {
            try
            {
                while (!disposed)
                {
                    var lines = await ReadReplyAsync(readCts.Token);
                    if (lines == null)
                        throw new IOException("SCIP2: connection closed");
                    if (!lines[0].StartsWith("MD", StringComparison.Ordinal) || FrameCodec.ReadShortTag(lines) != "99")
                        continue;
                    int[]? samples = FrameCodec.DecodeSamples(lines, 3);
                    if (samples != null)
                        FrameReceived?.Invoke(new SampleFrame(settings.FirstStep, samples));
                }
            }
            catch (Exception ex)
            {
                if (!disposed) MessageReceived?.Invoke(ex.Message);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            readCts.Cancel();
            try { stream?.Write(Encoding.ASCII.GetBytes("QT\n")); } catch { }
            CloseConnection();
        }
    }
}
