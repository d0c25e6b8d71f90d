/*
 * Runs the communications service. It forwards raw byte buffers to a set of port combos built from
 * configured send/receive port pairs, and relays pipe messages to clients connected over named
 * pipes. Two long-running accept loops, started by OnStart, take two kinds of client: legacy
 * clients that open three pipes while a machine-wide mutex is held, and plus clients that open one
 * duplex pipe and receive a registration message carrying their id. Both kinds draw byte ids 1–255
 * from one pool guarded by _listenerLocker. Write fans a message out to eligible clients on two
 * parallel tasks, and OnStop tears down clients and combos before cancelling the shared token.
 */
using I_Base32.PipeMessages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace I_Base32
{
    public class SvcMain : ServiceBase, IIednetService
    {
        /// <summary>
        /// Pipe names clients open. The plus pipe is one duplex pipe per client, while a legacy
        /// client needs all three others: the service reads the Down pipe and writes the Up and
        /// Data pipes.
        /// </summary>
        public const string PlusPipeName = "IEDNetPlusPipe";
        public const string InPipeName = "IEDNetPipeDown";
        public const string OutPipeName = "IEDNetPipeUp";
        public const string DataPipeName = "IEDNetPipeData";

        /// <summary>
        /// 32768 bytes for the data and plus pipes; BufferSize is a quarter of it, 8192 bytes, for
        /// the legacy in and out pipes.
        /// </summary>
        public const int DataBufferSize = 32 * 1024;
        public const int BufferSize = DataBufferSize / 4;

        /// <summary>
        /// Legacy clients, read and changed only under _listenerLocker. Write and
        /// StopListeningAndKillSockets copy the list under the lock, so RemoveListener can edit it
        /// while they iterate the copy.
        /// </summary>
        private readonly List<LegacyPipeHandleListener> _listenerList = new List<LegacyPipeHandleListener>();
        private readonly object _listenerLocker = new object();
        /// <summary>
        /// Shared with every listener and port combo; cancelling it ends both accept loops at their
        /// next loop check.
        /// </summary>
        private readonly CancellationTokenSource _operationCanceller = new CancellationTokenSource();
        /// <summary>
        /// Plus clients keyed by id; ids are allocated under _listenerLocker, so they never clash
        /// with legacy ids.
        /// </summary>
        private readonly ConcurrentDictionary<int, PlusPipeHandler> _plusListenerList = new ConcurrentDictionary<int, PlusPipeHandler>();
        /// <summary>
        /// Serialises SendOutSocket with the rebuilding and disposing of PortCombos, so a send
        /// never runs on an array being replaced.
        /// </summary>
        private readonly object _socketWriterLock = new object();
        /// <summary>
        /// Address caches, filled on the first read of IPAddresses or BroadcastAddresses and set
        /// back to null by the network change handlers, so the next read recomputes them.
        /// </summary>
        private IPAddress[] _broadcastAddresses;
        private TraceSource _debugLogger;
        /// <summary>
        /// Machine-wide named mutex created in OnStart; the legacy accept loop holds it only while
        /// creating its three pipe instances.
        /// </summary>
        private volatile Mutex _iedConnectionMutex;
        private IPAddress[] _ipAddresses;
        private Task _pipeListenerThread;
        private Task _plusPipeListenerThread;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Fixed in the constructor. PortCombos is rebuilt from it after a send failure and emptied
        /// on stop.
        /// </summary>
        private SendReceivePair[] SendReceivePairs { get; }
        private IedNetPortCombo[] PortCombos { get; set; }

        public IEnumerable<IPAddress> IPAddresses
        {
            get
            {
                // A null cache is refilled from IpProvider and kept until a network change clears
                // it.
                return _ipAddresses ?? (_ipAddresses = IpProvider.GetIpInfos().Select(a => a.Address).ToArray());
            }
        }

        public IEnumerable<IPAddress> BroadcastAddresses
        {
            get
            {
                return _broadcastAddresses ?? (_broadcastAddresses = IpProvider.GetBroadcastAddresses().ToArray());
            }
        }

        /// <summary>
        /// One configured send port and the receive port at the same position in the settings
        /// lists.
        /// </summary>
        private class SendReceivePair
        {
            public SendReceivePair(int send, int receive)
            {
                Send = send;
                Receive = receive;
            }

            public int Send { get; }
            public int Receive { get; }
        }

        /// <summary>
        /// Order matters here: logging is set up before parsing so a bad configuration can be
        /// traced, and SendReceivePairs must exist before RebuildPortCombos reads it.
        /// </summary>
        public SvcMain()
        {
            {
                InitializeComponent();
                InitEventLogging();
                // Both settings are comma-separated lists. For example, send 3049,3051 and receive
                // 3048,3050 give the pairs (3049,3048) and (3051,3050). A non-numeric or empty
                // entry, such as one left by a trailing comma, makes int.Parse throw.
                int[] sendPorts = Properties.Settings.Default.sendSocketPort.Split(',')
                    .Select(int.Parse)
                    .ToArray();

                int[] receivePorts = Properties.Settings.Default.recvSocketPort.Split(',')
                    .Select(int.Parse)
                    .ToArray();
                // Pairing is by index, so unequal counts are rejected: critical event 99 is logged
                // and the constructor throws, so no service instance is created.
                if (sendPorts.Length != receivePorts.Length)
                {
                    WriteTraceEvent(
                        TraceEventType.Critical,
                        99,
                        "Invalid send/receive port configuration");
                    throw new InvalidOperationException("Send/Receive Port Configuration Invalid");
                }

                SendReceivePairs = sendPorts.Select((t, i) => new SendReceivePair(t, receivePorts[i])).ToArray();
            }
            // Either network event only drops the address caches; PortCombos are not rebuilt by
            // them.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            RebuildPortCombos();
        }

        /// <summary>
        /// Sends the same buffer to every combo in array order under _socketWriterLock. The first
        /// exception skips the remaining combos for this call, is logged, and makes every combo be
        /// disposed and rebuilt.
        /// </summary>
        public void SendOutSocket(byte[] sendAway, int sendAwayLength, IPAddress whereGoesIt)
        {
            try
            {
                lock (_socketWriterLock)
                {
                    foreach (IedNetPortCombo combo in PortCombos)
                    {
                        combo.Send(sendAway, whereGoesIt);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(TraceEventType.Error, 0, "Error writing out socket: " + ex.Message);
                RebuildPortCombos();
            }
        }

        /// <summary>
        /// Any exception from tracing is swallowed, including a null _debugLogger left by a failed
        /// InitEventLogging, so callers can log from inside their own catch blocks without a second
        /// throw.
        /// </summary>
        public void WriteTraceEvent(TraceEventType type, int id, string message)
        {
            try
            {
                _debugLogger.TraceEvent(type, id, message);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Stops the listener first, then drops it from _listenerList, then disconnects the data,
        /// in and out pipes. Each disconnect has its own try, so one failure still lets the others
        /// close. The Contains and IsConnected checks let this run for a listener already removed
        /// or disconnected.
        /// </summary>
        public void RemoveListener(LegacyPipeHandleListener pipeHandleListener)
        {
            WriteTraceEvent(
                TraceEventType.Information,
                0,
                $"Dropping Listener {pipeHandleListener.ListenerID}");
            pipeHandleListener.StopListening();

            try
            {
                lock (_listenerLocker)
                {
                    if (_listenerList.Contains(pipeHandleListener))
                    {
                        _listenerList.Remove(pipeHandleListener);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(TraceEventType.Error, 0, "Error removing listener: " + ex.Message);
            }

            try
            {
                if (pipeHandleListener.DataPipe.IsConnected)
                {
                    pipeHandleListener.DataPipe.Disconnect();
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(TraceEventType.Error, 0, "Error closing data pipe: " + ex.Message);
            }

            try
            {
                if (pipeHandleListener.InPipe.IsConnected)
                {
                    pipeHandleListener.InPipe.Disconnect();
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(TraceEventType.Error, 0, "Error closing in pipe: " + ex.Message);
            }

            try
            {
                if (pipeHandleListener.OutPipe.IsConnected)
                {
                    pipeHandleListener.OutPipe.Disconnect();
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(TraceEventType.Error, 0, "Error closing out pipe: " + ex.Message);
            }
        }

        /// <summary>
        /// TryRemove ignores an id that is already gone, so this call and the removal that runs
        /// when the handler's listening task ends can both happen.
        /// </summary>
        public void RemoveListener(PlusPipeHandler plusPipeHandler)
        {
            WriteTraceEvent(
                TraceEventType.Information,
                0,
                $"Dropping Plus Listener {plusPipeHandler.ListenerID}");
            plusPipeHandler.StopListening();
            _plusListenerList.TryRemove(plusPipeHandler.ListenerID, out _);

            try
            {
                if (plusPipeHandler.Pipe.IsConnected)
                {
                    plusPipeHandler.Pipe.Disconnect();
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(TraceEventType.Error, 0, "Error closing plus pipe: " + ex.Message);
            }
        }

        /// <summary>
        /// The legacy list is copied under the lock because RemoveListener edits it.
        /// ConcurrentDictionary.Values returns a snapshot, so removing plus listeners while looping
        /// over it is allowed.
        /// </summary>
        public void StopListeningAndKillSockets()
        {
            List<LegacyPipeHandleListener> listenerCopy;
            lock (_listenerLocker)
            {
                listenerCopy = new List<LegacyPipeHandleListener>(_listenerList);
            }

            listenerCopy.ForEach(RemoveListener);
            foreach (PlusPipeHandler listener in _plusListenerList.Values)
            {
                RemoveListener(listener);
            }

            lock (_socketWriterLock)
            {
                foreach (IedNetPortCombo combo in PortCombos)
                {
                    combo.Dispose();
                }
                // An empty array makes SendOutSocket send nothing until RebuildPortCombos runs
                // again.
                PortCombos = new IedNetPortCombo[0];
            }
        }

        /// <summary>
        /// Builds the message bytes once and sends them to a snapshot of both client lists on two
        /// parallel tasks. A legacy client gets the message if its IsNetmon is set, or if the
        /// message is incoming and the client is not ignoreListener. A plus client gets it whenever
        /// it is not ignoreListener. The default of -1 matches no id, since ids run from 1 to 255.
        /// </summary>
        public void Write(PipeMessages.PipeMessage netMsg, int ignoreListener = -1)
        {
            byte[] sendBuffer = netMsg.BuildMessage();
            List<LegacyPipeHandleListener> listenerCopy;
            List<PlusPipeHandler> plusListenerCopy;

            lock (_listenerLocker)
            {
                listenerCopy = new List<LegacyPipeHandleListener>(_listenerList);
                plusListenerCopy = new List<PlusPipeHandler>(_plusListenerList.Values);
            }

            Task legacyWrite = Task.Factory.StartNew(() =>
            {
                foreach (LegacyPipeHandleListener listener in listenerCopy)
                {
                    try
                    {
                        // For example, an outgoing message (Incoming false) reaches only the
                        // IsNetmon legacy clients, but every plus client.
                        if (listener.IsNetmon
                            || (netMsg.Incoming && listener.ListenerID != ignoreListener))
                            WriteToLegacyPipe(sendBuffer, sendBuffer.Length, listener);
                    }
                    catch (Exception ex)
                    {
                        WriteTraceEvent(TraceEventType.Error, 0, "Error sending to listener: " + ex.Message);
                    }
                }
            });

            Task plusWrite = Task.Factory.StartNew(() =>
            {
                foreach (PlusPipeHandler listener in plusListenerCopy)
                {
                    try
                    {
                        if (listener.ListenerID != ignoreListener)
                            WriteToPlusPipe(sendBuffer, sendBuffer.Length, listener);
                    }
                    catch (Exception ex)
                    {
                        WriteTraceEvent(TraceEventType.Error, 0, "Error sending to listener: " + ex.Message);
                    }
                }
            });

            // Waits at most two seconds for both tasks. On timeout it throws, but the tasks are
            // not cancelled and may still finish writing later. Per-client failures are logged
            // inside the tasks instead of surfacing here.
            if (!Task.WaitAll(new Task[] { legacyWrite, plusWrite }, TimeSpan.FromSeconds(2)))
            {
                throw new Exception("Timed out writing to pipes");
            }
        }

        /// <summary>
        /// Replaces every entry whose ListenerID matches the given listener. If none matches, the
        /// listener gets a fresh id from GetNextListenerID and is appended. Both branches run under
        /// _listenerLocker, which GetNextListenerID takes again re-entrantly.
        /// </summary>
        public void SetPipeHandleListener(LegacyPipeHandleListener pipeHandleListener)
        {
            bool foundIt = false;
            lock (_listenerLocker)
            {
                for (int i = 0; i < _listenerList.Count; i++)
                {
                    if (_listenerList[i].ListenerID == pipeHandleListener.ListenerID)
                    {
                        _listenerList[i] = pipeHandleListener;
                        foundIt = true;
                    }
                }
                if (!foundIt)
                {
                    pipeHandleListener.ListenerID = GetNextListenerID();
                    _listenerList.Add(pipeHandleListener);
                }
            }
        }

        private void NetworkChange_NetworkAvailabilityChanged(
            object sender,
            NetworkAvailabilityEventArgs e)
        {
            _ipAddresses = null;
            _broadcastAddresses = null;
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            _ipAddresses = null;
            _broadcastAddresses = null;
        }

        /// <summary>
        /// Disposes the current combos and creates one new combo per send/receive pair, all under
        /// _socketWriterLock, so no send sees a mix of old and new combos. PortCombos is null only
        /// on the first call, from the constructor.
        /// </summary>
        private void RebuildPortCombos()
        {
            lock (_socketWriterLock)
            {
                if (PortCombos != null)
                    foreach (IedNetPortCombo combo in PortCombos)
                    {
                        combo.Dispose();
                    }
                PortCombos = SendReceivePairs.Select((t) => new IedNetPortCombo(this, t.Send, t.Receive, _operationCanceller, _debugLogger))
                    .ToArray();
            }
        }

        /// <summary>
        /// Pipe and mutex access rules are built only on Windows NT; elsewhere null security is
        /// passed.
        /// </summary>
        private static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Ids 1 to 255 as bytes. 0 is left out so that it can serve as FirstOrDefault's result
        /// when no id is free.
        /// </summary>
        private static readonly IEnumerable<byte> ValidListenerIds = Enumerable.Range(1, 0xFF).Select(i => (byte)i);

        /// <summary>
        /// Returns the lowest id used by neither list. For example, legacy ids {1, 2} and plus id
        /// {3} give 4. When all 255 are taken, FirstOrDefault yields 0 and the method throws.
        /// </summary>
        private byte GetNextListenerID()
        {
            lock (_listenerLocker)
            {
                byte rval = ValidListenerIds
                    .FirstOrDefault(r => !_listenerList.Any(curListener => curListener.ListenerID == r) && !_plusListenerList.ContainsKey(r));
                if (rval == 0)
                    throw new InvalidOperationException("Listener list full.  Could not return a new listener");
                return rval;
            }
        }

        /// <summary>
        /// Creates a TraceSource that passes every level. Its listeners come from application
        /// configuration, and an event-log listener, if one is configured, is pointed at the IED
        /// log. Any failure is ignored, and WriteTraceEvent then swallows the resulting errors.
        /// </summary>
        private void InitEventLogging()
        {
            try
            {
                _debugLogger = new TraceSource("IEDnetService", SourceLevels.All);

                EventLogTraceListener eventLog = _debugLogger
                    .Listeners
                    .OfType<EventLogTraceListener>()
                    .FirstOrDefault();
                if (eventLog != null)
                    eventLog.EventLog.Log = "IED";
            }
            catch
            {
            }
        }

        /// <summary>
        /// The mutex is created once per instance. Everyone may wait on and release it, and the
        /// service account has full control.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            WriteTraceEvent(TraceEventType.Information, 1, "Service Starting.");
            if (_iedConnectionMutex == null)
            {
                MutexSecurity mutSec = null;
                if (OnWindows)
                {
                    mutSec = new MutexSecurity();
                    NTAccount allUsers = ((NTAccount)new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)));
                    mutSec.AddAccessRule(new MutexAccessRule(allUsers.Value, MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
                    using (WindowsIdentity serviceIdentity = WindowsIdentity.GetCurrent())
                    {
                        mutSec.AddAccessRule(new MutexAccessRule(serviceIdentity.User, MutexRights.FullControl, AccessControlType.Allow));
                    }
                }

                // Requesting initial ownership grants it only when the mutex is newly created; in
                // that case it is released at once so the accept loop can acquire it. An already
                // existing mutex is opened without being owned.
                _iedConnectionMutex = new Mutex(true, @"Global\IEDConnectionMutex", out bool createdNew, mutSec);
                if (createdNew)
                {
                    _iedConnectionMutex.ReleaseMutex();
                }
            }

            // Both accept loops block in WaitForConnection, so each runs as a long-running task.
            // They start after the mutex exists, since ListenForConnection waits on it.
            _pipeListenerThread = new Task(ListenForConnection, TaskCreationOptions.LongRunning);
            _pipeListenerThread.Start();

            _plusPipeListenerThread = new Task(ListenForPlusConnection, TaskCreationOptions.LongRunning);
            _plusPipeListenerThread.Start();

            return;
        }

        /// <summary>
        /// Lets console mode reuse the service start path; OnStart does not read its arguments.
        /// </summary>
        public void StartDebug()
        {
            OnStart(null);
            return;
        }

        public void StopDebug()
        {
            OnStop();
            return;
        }

        /// <summary>
        /// Writes only when the pipe exists and can write. A write error is logged with id 109 but,
        /// unlike the legacy path, does not remove the client.
        /// </summary>
        private void WriteToPlusPipe(byte[] sendBuffer, int length, PlusPipeHandler listener)
        {
            try
            {
                if (listener.Pipe != null && listener.Pipe.CanWrite)
                {
                    WriteTraceEvent(
                        TraceEventType.Verbose,
                        12,
                        "Writing message up the pipe to listener ID " + listener.ListenerID);
                    listener.Pipe.Write(sendBuffer, 0, length);
                }
            }
            catch (Exception ex)
            {
                WriteTraceEvent(
                    TraceEventType.Error,
                    109,
                    "Exception writing message up the pipe. " + ex.Message + Environment.NewLine +
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// A data pipe that is missing or not writable counts as a failure: the throw lands in the
        /// local catch, and the client is removed after it.
        /// </summary>
        private void WriteToLegacyPipe(byte[] sendBuffer, int length, LegacyPipeHandleListener listener)
        {
            bool writeSuccess = true;
            try
            {
                if (listener.DataPipe?.CanWrite ?? false)
                {
                    WriteTraceEvent(
                        TraceEventType.Verbose,
                        12,
                        "Writing message up the pipe to listener ID " + listener.ListenerID);
                    if (Properties.Settings.Default.SynchronousPipeWriting)
                    {
                        // With synchronous writing, a one-shot 2000 ms timer is armed before the
                        // write. If Write and Flush have not returned by then, its callback logs
                        // event 911 and closes the data pipe. Setting both times to Infinite
                        // afterwards disarms the timer.
                        Timer writeTimeout = new Timer((o) =>
                          {
                              WriteTraceEvent(
                                  TraceEventType.Error,
                                  911,
                                  $"Data pipe errored for listener {listener.ListenerID}");
                              listener.DataPipe.Close();
                              return;
                          });
                        writeTimeout.Change(2000, Timeout.Infinite);
                        listener.DataPipe.Write(sendBuffer, 0, length);
                        listener.DataPipe.Flush();
                        writeTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                        writeTimeout.Dispose();
                    }
                    else
                    {
                        // In asynchronous mode the write completes in PipeWriterCallback, which
                        // handles its failures.
                        listener.DataPipe.BeginWrite(sendBuffer, 0, length, PipeWriterCallback, listener);
                    }
                }
                else
                {
                    throw new System.InvalidOperationException("Data Pipe cannot write");
                }
            }
            catch (Exception ex)
            {
                writeSuccess = false;
                WriteTraceEvent(
                    TraceEventType.Error,
                    109,
                    "Exception writing message up the pipe. " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            // Removal runs after the catch, so any exception it throws reaches the handler in
            // Write rather than this one.
            if (!writeSuccess)
            {
                RemoveListener(listener);
            }
        }

        /// <summary>
        /// Finishes a BeginWrite. The listener travels as the async state, and a failed write logs
        /// warning 110 and removes that client.
        /// </summary>
        private void PipeWriterCallback(IAsyncResult aR)
        {
            var pipeHandle = (LegacyPipeHandleListener)aR.AsyncState;
            try
            {
                pipeHandle.DataPipe.EndWrite(aR);
            }
            catch (Exception ex)
            {
                WriteTraceEvent(
                    TraceEventType.Warning,
                    110,
                    "Pipe writer callback exception. " + ex.Message);
                RemoveListener(pipeHandle);
            }
        }

        /// <summary>
        /// Loops until cancelled, creating a fresh server instance for each client;
        /// MaxAllowedServerInstances lets many clients share the pipe name at once. Message mode is
        /// used on Windows and byte mode elsewhere.
        /// </summary>
        private void ListenForPlusConnection()
        {
            while (!_operationCanceller.IsCancellationRequested)
            {
                try
                {
                    PipeSecurity pipeSecurity = null;
                    if (OnWindows)
                    {
                        pipeSecurity = new PipeSecurity();
                        var allUsers = (NTAccount)new SecurityIdentifier(WellKnownSidType.WorldSid, null)
                            .Translate(typeof(NTAccount));
                        pipeSecurity.AddAccessRule(
                            new PipeAccessRule(
                                allUsers.Value,
                                PipeAccessRights.ReadWrite,
                                AccessControlType.Allow));
                        using (WindowsIdentity serviceIdentity = WindowsIdentity.GetCurrent())
                        {
                            pipeSecurity.AddAccessRule(
                                new PipeAccessRule(
                                    serviceIdentity.User,
                                    PipeAccessRights.FullControl,
                                    AccessControlType.Allow));
                        }
                    }
                    var dataPipe = new NamedPipeServerStream(
                        PlusPipeName,
                        PipeDirection.InOut,// We only need this direction, but the registration message has to come in in the same direction as messages
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        OnWindows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        DataBufferSize,
                        DataBufferSize,
                        pipeSecurity);
                    dataPipe.WaitForConnection();
                    if (dataPipe.IsConnected)
                    {
                        PlusPipeHandler newListener;
                        // Allocating the id and adding the handler under _listenerLocker keeps the
                        // shared id pool consistent with legacy connections arriving at the same
                        // time.
                        lock (_listenerLocker)
                        {
                            newListener = new PlusPipeHandler(this, _operationCanceller, GetNextListenerID(), dataPipe);
                            _plusListenerList.TryAdd(newListener.ListenerID, newListener);
                        }
                        newListener.PipeListenerTask.Start();

                        // The registration reply is an 8-byte header built by
                        // PipeMessage.BuildHeader followed by a RegisterClientPipeMessage carrying
                        // the new id. It is sent so the client learns the id it was registered
                        // under.
                        byte[] regMsgBuffer = new byte[8];
                        PipeMessage.BuildHeader(1, true, ref regMsgBuffer);
                        var regMsg = new RegisterClientPipeMessage(regMsgBuffer)
                        {
                            Register = true,
                            RegistrationID = newListener.ListenerID,
                        };

                        newListener.WriteToClient(regMsg.BuildMessage());
                        // When the handler's listening task ends, for any reason, its entry leaves
                        // _plusListenerList, which frees the id.
                        newListener.PipeListenerTask.ContinueWith(
                            (a) => _plusListenerList.TryRemove(newListener.ListenerID, out newListener));
                    }
                    else
                        dataPipe.Close();
                }
                catch (Exception ex)
                {
                    WriteTraceEvent(TraceEventType.Error, 400, "Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each pass waits up to 10 seconds for the global mutex and simply loops again on timeout,
        /// which also rechecks cancellation. The mutex is held only while the three pipe instances
        /// are created and is released in finally even if creation throws. Waiting for the client
        /// happens after the release.
        /// </summary>
        private void ListenForConnection()
        {
            while (!_operationCanceller.IsCancellationRequested)
            {
                NamedPipeServerStream dataReaderPipe = null, dataWriterPipe = null, dataDataPipe = null;
                try
                {
                    if (_iedConnectionMutex.WaitOne(TimeSpan.FromSeconds(10)))
                    {
                        try
                        {
                            PipeSecurity pipeSecurity = null;
                            if (OnWindows)
                            {
                                pipeSecurity = new PipeSecurity();
                                NTAccount allUsers =
                                    ((NTAccount)new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)));
                                pipeSecurity.AddAccessRule(
                                    new PipeAccessRule(
                                        allUsers.Value,
                                        PipeAccessRights.ReadWrite,
                                        AccessControlType.Allow));
                                using (WindowsIdentity serviceIdentity = WindowsIdentity.GetCurrent())
                                {
                                    pipeSecurity.AddAccessRule(
                                        new PipeAccessRule(
                                            serviceIdentity.User,
                                            PipeAccessRights.FullControl,
                                            AccessControlType.Allow));
                                }
                            }

                            // The service reads the Down pipe and writes the Up and Data pipes.
                            // The first two use 8 KB buffers with write-through; the data pipe
                            // uses 32 KB buffers.
                            dataReaderPipe = new NamedPipeServerStream(
                                InPipeName,
                                PipeDirection.In,
                                NamedPipeServerStream.MaxAllowedServerInstances,
                                PipeTransmissionMode.Byte,
                                PipeOptions.WriteThrough,
                                BufferSize,
                                BufferSize,
                                pipeSecurity);
                            dataWriterPipe = new NamedPipeServerStream(
                                OutPipeName,
                                PipeDirection.Out,
                                NamedPipeServerStream.MaxAllowedServerInstances,
                                PipeTransmissionMode.Byte,
                                PipeOptions.WriteThrough,
                                BufferSize,
                                BufferSize,
                                pipeSecurity);
                            dataDataPipe = new NamedPipeServerStream(
                                DataPipeName,
                                PipeDirection.Out,
                                NamedPipeServerStream.MaxAllowedServerInstances,
                                PipeTransmissionMode.Byte,
                                PipeOptions.None,
                                DataBufferSize,
                                DataBufferSize,
                                pipeSecurity);
                        }
                        finally
                        {
                            _iedConnectionMutex.ReleaseMutex();
                        }

                        // Connections are awaited in the order Down, Up, Data, and a listener is
                        // created only once all three are connected.
                        dataReaderPipe.WaitForConnection();
                        if (dataReaderPipe.IsConnected)
                        {
                            dataWriterPipe.WaitForConnection();
                            if (dataWriterPipe.IsConnected)
                            {
                                dataDataPipe.WaitForConnection();
                                if (dataDataPipe.IsConnected)
                                {
                                    // Id allocation, insertion and task start share one lock. A
                                    // snapshot taken by Write therefore either lacks the new
                                    // listener or sees it already started.
                                    lock (_listenerLocker)
                                    {
                                        var newListener = new LegacyPipeHandleListener(
                                            this,
                                            _operationCanceller,
                                            GetNextListenerID(),
                                            dataReaderPipe,
                                            dataWriterPipe,
                                            dataDataPipe);
                                        _listenerList.Add(newListener);
                                        newListener.PipeListenerTask.Start();
                                    }
                                }
                                else
                                {
                                    dataReaderPipe.Close();
                                    dataWriterPipe.Close();
                                    dataDataPipe.Close();
                                }
                            }
                            else
                            {
                                dataReaderPipe.Close();
                                dataWriterPipe.Close();
                            }
                        }
                        else
                        {
                            dataReaderPipe.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Pipes may not exist yet if the failure came early, hence the
                    // null-conditional closes.
                    WriteTraceEvent(TraceEventType.Error, 400, "Error: " + ex.Message);
                    dataReaderPipe?.Close();
                    dataWriterPipe?.Close();
                    dataDataPipe?.Close();
                }
            }
        }

        /// <summary>
        /// Clients and port combos are torn down first. The shared token is then cancelled so both
        /// accept loops stop at their next check. Finally the mutex and the token source are
        /// released.
        /// </summary>
        protected override void OnStop()
        {
            StopListeningAndKillSockets();
            _operationCanceller.Cancel();
            _iedConnectionMutex?.Close();
            _iedConnectionMutex?.Dispose();
            _operationCanceller?.Dispose();

            return;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The name matches the one the installer registers, which the service control manager uses
        /// to find this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "svcIEDNet";
        }
    }
}
