/*
 * Owns one open serial port for one comm id. The constructor opens the port and starts a
 * long-running task that reads it until Dispose cancels that task, while WriteData writes on the
 * caller's thread. Received bytes are copied, optionally given line-end bytes, logged and passed
 * to the handler, all on the reading task. The settings that AppendLineEnd and Log use are read on
 * every call, so a change takes effect at the next read or write.
 */
namespace I_Base32.Serial
{
    using System;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using I_Base32.Properties;

    /// <summary>
    /// An open COM port. What arrives is read on its own task, since DataReceived is not raised
    /// everywhere, and handed to the handler with this communicator's comm id.
    /// </summary>
    public class CommPortCommunicator : IDisposable
    {
        /// <summary>
        /// A read blocks at most this long before throwing TimeoutException, so the read loop
        /// notices a cancellation within about 100 ms.
        /// </summary>
        private const int ReadTimeoutMs = 100;

        /// <summary>
        /// Static, so appends to the log file are serialized across every communicator.
        /// </summary>
        private static readonly object LogLock = new object();

        private readonly CancellationTokenSource _readCanceller = new CancellationTokenSource();

        private readonly EventHandler<CommDataEventArgs> _handler;

        private readonly SerialPort _port;

        private readonly Task _readTask;

        public CommPortCommunicator(int commId, CommPortDescription description, EventHandler<CommDataEventArgs> handler)
        {
            this.CommId = commId;
            this._handler = handler;
            this._port = new SerialPort(description.PortName, description.BaudRate, description.Parity, description.DataBits, description.StopBits)
            {
                Handshake = description.Handshake,
                ReadTimeout = ReadTimeoutMs,
            };
            // The port is opened before the read task starts, because ReadPort uses BaseStream at
            // once and that is only usable on an open port.
            this._port.Open();
            this._readTask = Task.Factory.StartNew(this.ReadPort, TaskCreationOptions.LongRunning);
        }

        public int CommId { get; }

        public void WriteData(byte[] data)
        {
            // With AppendSend set, the line-end bytes are written with the data and also appear in
            // the log.
            if (Settings.Default.AppendSend)
            {
                data = AppendLineEnd(data);
            }

            this._port.Write(data, 0, data.Length);
            this.Log("Send", data);
        }

        public void Dispose()
        {
            // Cancelling first lets the read loop leave at its next timeout. The wait is capped at
            // ten timeouts, and the port is closed after it whether or not the task has ended.
            this._readCanceller.Cancel();
            this._readTask.Wait(10 * ReadTimeoutMs);
            this._port.Close();
        }

        /// <summary>
        /// Appends 0x0D when CommAppendOD is set, then 0x0A when CommAppendOA is set.
        /// </summary>
        private static byte[] AppendLineEnd(byte[] data)
        {
            // Data 41 42 with both settings on becomes 41 42 0D 0A, with only CommAppendOA it
            // becomes 41 42 0A, and with neither it comes back as an unchanged copy.
            return data
                .Concat(Settings.Default.CommAppendOD ? new byte[] { 0x0D } : new byte[0])
                .Concat(Settings.Default.CommAppendOA ? new byte[] { 0x0A } : new byte[0])
                .ToArray();
        }

        private void ReadPort()
        {
            var buffer = new byte[4096];
            while (!this._readCanceller.IsCancellationRequested)
            {
                int amountReceived;
                try
                {
                    // A read returns whatever has arrived, up to 4096 bytes, so one device message
                    // may come in several chunks, or several messages in one chunk.
                    amountReceived = this._port.BaseStream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    // Nothing arrived within the timeout, so loop back to check for cancellation.
                    continue;
                }
                catch (Exception)
                {
                    // The port is closed or gone.
                    return;
                }

                if (amountReceived == 0)
                {
                    // The device hung up.
                    return;
                }

                // The buffer is reused by the next read, so each handler call gets its own array
                // of exactly the bytes received.
                var data = new byte[amountReceived];
                Buffer.BlockCopy(buffer, 0, data, 0, amountReceived);
                if (Settings.Default.AppendReceive)
                {
                    data = AppendLineEnd(data);
                }

                this.Log("Receive", data);
                // The handler runs on the read task, and no further read starts until it returns.
                this._handler(this, new CommDataEventArgs(this.CommId, data));
            }
        }

        /// <summary>
        /// Logs a send or receive to ComPortLogFile, when that is not empty.
        /// </summary>
        private void Log(string direction, byte[] data)
        {
            if (!string.IsNullOrEmpty(Settings.Default.ComPortLogFile))
            {
                lock (LogLock)
                {
                    // Each line holds a time stamp, the port name, the comm id, the direction and
                    // the bytes as dash-separated hex, such as 41-42-0D-0A.
                    File.AppendAllText(
                        Settings.Default.ComPortLogFile,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {this._port.PortName} ({this.CommId}) {direction}: {BitConverter.ToString(data)}{Environment.NewLine}");
                }
            }
        }
    }
}
