/*
 * Lidar client transport over a serial port. The constructor stores the port name, baud rate and
 * reset flag. OpenStreamAsync opens the port as 8N1 with no handshake, DTR and RTS raised and
 * 2-second timeouts. It empties both buffers, reports status and hands the port's base stream to
 * the base class. CloseConnection closes the port.
 */
using System.IO.Ports;
using System.Text;
using Configuration;

namespace Devices
{
    public sealed class SerialTransport : LidarClientBase
    {
        private readonly string port;
        private readonly int baud;
        private SerialPort? sp;

        public SerialTransport(string port, int baud, bool resetOnConnect, ScanSettings settings) : base(settings)
        {
            this.port = port; this.baud = baud; this.resetOnConnect = resetOnConnect;
        }

        protected override Task<Stream?> OpenStreamAsync(CancellationToken ct)
        {
            sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                ReadTimeout = 2000,
                WriteTimeout = 2000,
                Encoding = Encoding.ASCII,
            };
            sp.Open();
            // Drops bytes already buffered so reading starts with fresh data.
            sp.DiscardInBuffer(); sp.DiscardOutBuffer();

            RaiseStatusChanged($"TCS: serial opened {port} @ {baud}", false);
            return Task.FromResult<Stream?>(sp.BaseStream);
        }

        protected override void CloseConnection()
        {
            // Errors on close are ignored, and the field is cleared so the next open builds a new
            // port.
            try { sp?.Close(); } catch { }
            sp = null;
        }

        public static string[] GetPortNames()
        {
            // Returns an empty array if listing the ports throws.
            try { return SerialPort.GetPortNames(); } catch { return Array.Empty<string>(); }
        }
    }
}
