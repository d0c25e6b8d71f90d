/*
 * Pairs a UDP writer bound to SendPort with a long-running task that owns a listener bound to
 * ReceivePort. The task waits until an up Ethernet or Wi-Fi interface has an IPv4 address, rebinds
 * both sockets, then turns each received datagram into an incoming NetworkSendPipeMessage and
 * hands it to the service with listener id 0. A socket error other than a receive timeout makes it
 * rebind both sockets after a pause. This repeats until the shared service canceller or the local
 * canceller set by Dispose is cancelled. Send shares the writer with that loop and addresses peers
 * on ReceivePort.
 */
namespace I_Base32
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    using I_Base32.PipeMessages;
    using I_Base32.Properties;

    /// <summary>
    /// The IedNet port combo. Contains information about udp port pairs to listen and send on.
    /// </summary>
    public class IedNetPortCombo : IDisposable
    {
        /// <summary>
        /// The send timeout of the writer socket; the listener socket uses its own 10 second
        /// receive timeout.
        /// </summary>
        private const int IedNetSendTimeoutMs = 60000;

        /// <summary>
        /// Cancelled only by Dispose; the loop stops when either this or the shared service
        /// canceller is set.
        /// </summary>
        private CancellationTokenSource LocalCanceller { get; }

        private CancellationTokenSource Canceller { get; }

        private TraceSource DebugLogger { get; }

        private IIednetService Service { get; }

        public int ReceivePort { get; }

        public int SendPort { get; }

        private UdpClient SocketWriter { get; set; }

        private UdpClient SocketListener { get; set; }

        private Task SocketListenerThread { get; }

        public IedNetPortCombo(IIednetService service, int sendPort, int receivePort, CancellationTokenSource canceller, TraceSource debugLogger)
        {
            this.LocalCanceller = new CancellationTokenSource();
            this.SendPort = sendPort;
            this.ReceivePort = receivePort;
            this.Canceller = canceller;
            this.DebugLogger = debugLogger;
            this.Service = service;
            // Binding here makes Send usable at once; the listener task closes and rebinds this
            // writer when it first opens its sockets.
            this.SocketWriter = new UdpClient(new IPEndPoint(IPAddress.Any, this.SendPort)) { EnableBroadcast = true, Client = { SendTimeout = IedNetSendTimeoutMs } };
            this.SocketWriter.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 254);
            // LongRunning asks the scheduler for a dedicated thread, since the loop blocks in
            // Receive and Sleep.
            this.SocketListenerThread = new Task(this.ListenToSocket, TaskCreationOptions.LongRunning);
            this.SocketListenerThread.Start();
        }

        private void ListenToSocket()
        {
            while (!this.Canceller.IsCancellationRequested && !this.LocalCanceller.IsCancellationRequested)
            {
                this.WriteTraceEvent(TraceEventType.Information, 3, "Opening sockets.");
                IPEndPoint remoteEndPoint = null;
                try
                {
                    // Polls every 20 seconds until the OS reports a network and IpProvider finds
                    // at least one IPv4 address.
                    while (!NetworkInterface.GetIsNetworkAvailable() || !IpProvider.GetIpInfos().Any())
                    {
                        // network down, wait 20 sec
                        Thread.Sleep(20000);
                    }

                    // Closing the old socket first releases its port, so the new bind to the same
                    // port below can succeed.
                    try
                    {
                        this.SocketListener?.Close();
                    }
                    catch
                    {
                    }

                    // The 10 second receive timeout makes Receive throw a TimedOut SocketException
                    // at least that often when idle, so the loop re-checks both cancellers.
                    this.SocketListener = new UdpClient(new IPEndPoint(IPAddress.Any, this.ReceivePort)) { Client = { ReceiveTimeout = 10000 } };

                    try
                    {
                        this.SocketWriter?.Close();
                    }
                    catch
                    {
                    }

                    this.SocketWriter = new UdpClient(new IPEndPoint(IPAddress.Any, this.SendPort)) { EnableBroadcast = true, Client = { SendTimeout = IedNetSendTimeoutMs } };
                    this.SocketWriter.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 254);
                    remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    this.WriteTraceEvent(TraceEventType.Information, 4, "Sockets opened.");
                    while (!this.Canceller.IsCancellationRequested && !this.LocalCanceller.IsCancellationRequested)
                    {
                        try
                        {
                            byte[] message = this.SocketListener.Receive(ref remoteEndPoint);
                            var fromIp = remoteEndPoint.Address;
                            try
                            {
                                var nm = new NetworkSendPipeMessage(fromIp, message) { Incoming = true };
                                this.WriteTraceEvent(
                                    TraceEventType.Verbose,
                                    5,
                                    "Message from: " + fromIp);
                                // Passes listener id 0, where the pipe listeners pass their own
                                // ListenerID or -1.
                                this.Service.Write(nm, 0);
                            }
                            catch (PipeMessage.MalformedPipeMessageException ex)
                            {
                                // A malformed datagram is logged and dropped; the socket stays
                                // open.
                                this.WriteTraceEvent(
                                    TraceEventType.Error,
                                    101,
                                    ex.Message);
                            }
                        }
                        catch (SocketException socketEx)
                        {
                            // Timeouts are the normal idle case and keep the loop going; any other
                            // socket error leaves the inner loop so both sockets are rebound.
                            if (socketEx.SocketErrorCode != SocketError.TimedOut)
                            {
                                this.WriteTraceEvent(
                                    TraceEventType.Error,
                                    102,
                                    "Socket died: " + socketEx.Message);
                                break;
                            }
                        }

                        // Runs after every datagram and every timeout, pacing the loop by
                        // operationDelayMS.
                        Thread.Sleep(TimeSpan.FromMilliseconds(Settings.Default.operationDelayMS));
                    }

                    // After a socket error this 1 second pause adds to the one below, so a rebind
                    // waits 2 seconds; an exception while opening the sockets waits only 1.
                    if (!this.Canceller.IsCancellationRequested && !this.LocalCanceller.IsCancellationRequested)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                }
                catch (Exception ex)
                {
                    // Covers bind failures and other errors while opening; the outer loop retries
                    // after the 1 second sleep.
                    this.WriteTraceEvent(
                        TraceEventType.Error,
                        103,
                        "Error creating listener socket: " + ex.Message);
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            // Sockets opened after Dispose closed the previous ones are closed here.
            this.SocketWriter?.Close();
            this.SocketListener?.Close();

            // Error level when the loop ended with neither canceller set, information level when
            // it was stopped.
            if (!this.Canceller.IsCancellationRequested && !this.LocalCanceller.IsCancellationRequested)
            {
                this.WriteTraceEvent(TraceEventType.Error, 105, "Socket listener thread ended. ");
            }
            else
            {
                this.WriteTraceEvent(TraceEventType.Information, 6, "Socket listener thread ended. ");
            }
        }

        /// <summary>
        /// Swallows logger exceptions so a failing trace listener cannot end the socket thread.
        /// </summary>
        private void WriteTraceEvent(TraceEventType traceEventType, int number, string message)
        {
            try
            {
                this.DebugLogger.TraceEvent(
                    traceEventType,
                    number,
                    message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends to the given address on ReceivePort, the same port number this combo listens on.
        /// </summary>
        public void Send(byte[] sendAway, IPAddress whereGoesIt)
        {
            this.SocketWriter.Send(
                sendAway,
                sendAway.Length,
                new IPEndPoint(whereGoesIt, this.ReceivePort));
        }

        /// <summary>
        /// Cancels only the local canceller, then waits up to 10 seconds, matching the receive
        /// timeout, for the loop to see it before closing both sockets.
        /// </summary>
        public void Dispose()
        {
            this.LocalCanceller?.Cancel();
            try
            {
                // Wait throws if the task faulted; that is ignored so the sockets still get
                // closed.
                this.SocketListenerThread.Wait(10000);
            }
            catch
            {
            }

            this.SocketWriter?.Close();
            this.SocketListener?.Close();
            // Task.Dispose throws on a task that has not completed, so a task still running after
            // the wait is left undisposed.
            if (this.SocketListenerThread?.IsCompleted ?? false)
            {
                this.SocketListenerThread.Dispose();
            }
        }
    }
}
