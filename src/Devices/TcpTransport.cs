/*
 * Lidar client transport over TCP that always turns reset-on-connect off. OpenStreamAsync connects
 * with Nagle disabled and gives up after 5 seconds or on cancellation. It then reports status and
 * returns the network stream. CloseConnection closes the client and clears it.
 */
using System.Net.Sockets;
using Configuration;

namespace Devices
{
    public sealed class TcpTransport : LidarClientBase
    {
        private readonly string host;
        private readonly int port;
        private TcpClient? tcp;

        public TcpTransport(string host, int port, ScanSettings settings) : base(settings)
        {
            this.host = host; this.port = port; resetOnConnect = false;
        }

        protected override async Task<Stream?> OpenStreamAsync(CancellationToken ct)
        {
            tcp = new TcpClient { NoDelay = true };
            // Cancelling the token while connecting closes the client; the registration ends once
            // the connect finishes.
            using (ct.Register(() => SafeClose()))
            {
                // WaitAsync throws a TimeoutException if the connect takes longer than 5 seconds.
                await tcp.ConnectAsync(host, port, ct).AsTask().WaitAsync(TimeSpan.FromSeconds(5), ct);
            }
            RaiseStatusChanged($"TCS: connected {host}:{port}", false);
            return tcp.GetStream();
        }

        protected override void CloseConnection()
        {
            try { tcp?.Close(); } catch { }
            tcp = null;
        }

        private void SafeClose() { try { tcp?.Close(); } catch { } }
    }
}
