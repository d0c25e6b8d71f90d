/*
 * Serves one client over named pipes. A long-running task, created here but started by the caller,
 * reads size-framed messages from InPipe, decodes each into a typed PipeMessage, acts on it and
 * writes any reply to OutPipe. Requests cover client and network registration, opening, writing
 * and closing COM ports, sending UDP datagrams through the service, and version, address, object
 * and debug requests. Data from opened COM ports comes back through CommDataReceived and goes to
 * the service with listener id -1. Registration changes are pushed to the service with
 * SetPipeHandleListener, and the listener removes itself from the service when its loop ends.
 */
namespace I_Base32
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    using I_Base32.PipeMessages;
    using I_Base32.Properties;
    using I_Base32.Serial;

    /// <summary>
    /// A listener handles conversations with a pipe.  Most listeners are a one time
    /// use, and are disposed when their pipe is closed
    /// </summary>
    /// <remarks>
    /// Pipe messages (requests) are assumed to be protocol buffers with a format of
    ///     [type (1 byte)][size(2 bytes)][payload (<see cref="listeners.ProtobufTypes.size"/> bytes)]
    /// 
    /// The type is used to indicate how to decode the payload of protocol buffer.
    /// 
    /// Responses also follow this protocol and are returned on the same pipe that the request
    /// was made
    /// </remarks>
    public class LegacyPipeHandleListener
    {
        /// <summary>
        /// One reusable read buffer sized to the largest message the pipe protocol allows.
        /// </summary>
        private const int BufferSize = PipeMessage.MaxMessageSize;

        /// <summary>
        /// Serializes the search for a free registration id in GetNextRegistrationID.
        /// </summary>
        private readonly object _idLock = new object();

        /// <summary>
        /// COM ports opened by this listener, each with a CommId one above the highest already in
        /// the list.
        /// </summary>
        private readonly List<CommPortCommunicator> _comPorts = new List<CommPortCommunicator>();

        /// <summary>
        /// Ids 1 to 255; leaving out 0 lets FirstOrDefault's default of 0 mean that no id is free.
        /// </summary>
        private static readonly IEnumerable<byte> ValidRegistrationIds = Enumerable.Range(1, 255).Select(i => (byte)i).ToList();

        /// <summary>
        /// Object ids sent by the client, kept without duplicates.
        /// </summary>
        private List<ushort> ObjectRegistrations { get; }

        /// <summary>
        /// Set by StopListening; the read loop checks it, together with ServiceCanceller, only
        /// between messages.
        /// </summary>
        private CancellationTokenSource ListenerCanceller { get; } = new CancellationTokenSource();

        /// <summary>
        /// Returned as the RegistrationID to RegisterClient requests and passed to Service.Write
        /// for outgoing network sends.
        /// </summary>
        public byte ListenerID { get; set; }

        /// <summary>
        /// Ids handed out for NetworkRegister requests; a released id becomes free for the next
        /// request.
        /// </summary>
        public List<byte> RegistrationIDs { get; }

        public Task PipeListenerTask { get; }

        public NamedPipeServerStream InPipe { get; }

        public NamedPipeServerStream OutPipe { get; }

        public NamedPipeServerStream DataPipe { get; }

        /// <summary>
        /// Taken from the most recent NetworkRegister request that registered.
        /// </summary>
        public bool IsNetmon { get; private set; }

        private CancellationTokenSource ServiceCanceller { get; }

        public IIednetService Service { get; }

        #region Constructors

        public LegacyPipeHandleListener(IIednetService service, CancellationTokenSource serviceCanceller, byte listenerId, NamedPipeServerStream inPipe, NamedPipeServerStream outPipe, NamedPipeServerStream dataPipe)
        {
            this.Service = service;
            this.ServiceCanceller = serviceCanceller;
            this.InPipe = inPipe;
            this.OutPipe = outPipe;
            this.DataPipe = dataPipe;
            ObjectRegistrations = new List<ushort>();
            this.ListenerID = listenerId;
            this.RegistrationIDs = new List<byte>();
            // Created but not started; nothing in this class starts it, so the owner must call
            // Start once InPipe is connected.
            this.PipeListenerTask = new Task(this.ListenToClientPipeData, TaskCreationOptions.LongRunning);
        }

        #endregion

        /// <summary>
        /// Returns the lowest id from 1 to 255 not yet in RegistrationIDs; with {1, 2, 4} taken it
        /// returns 3. With all 255 taken it throws, and inside the read loop that ends the
        /// listener.
        /// </summary>
        public byte GetNextRegistrationID()
        {
            lock (this._idLock)
            {
                var id = ValidRegistrationIds.FirstOrDefault(r => !this.HasRegistrationID(r));
                if (id == 0)
                {
                    throw new InvalidOperationException("Listener list full.  Could not return a new listener");
                }

                return id;
            }
        }

        /// <summary>
        /// Handler given to each CommPortCommunicator; logs the data as hex, then forwards it to
        /// the service as an incoming CommPayload message with listener id -1.
        /// </summary>
        private void CommDataReceived(object sender, CommDataEventArgs e)
        {
            this.Service.WriteTraceEvent(
                TraceEventType.Information,
                3,
                "Data received for commId: " + e.CommId + " - " + BitConverter.ToString(e.Data));

            // A port closed by CloseCommPort is gone from the list, so data still arriving for it
            // is only logged as an error.
            if (this._comPorts.FirstOrDefault(c => c.CommId == e.CommId) != null)
            {
                var message = new CommPayloadPipeMessage()
                                  {
                                      Data = e.Data,
                                      CommId = (byte)e.CommId,
                                      Incoming = true
                                  };
                this.Service.Write(message, -1);
            }
            else
            {
                this.Service.WriteTraceEvent(TraceEventType.Error, 0, "Couldn't find listener");
            }
        }

        /// <summary>
        /// Throws at once if InPipe is not connected; that path skips RemoveListener and leaves the
        /// task faulted.
        /// </summary>
        private void ListenToClientPipeData()
        {
            // this is either In or Out here
            if (this.InPipe.IsConnected)
            {
                try
                {
                    var serverBuffer = new byte[BufferSize];
                    while (!this.ServiceCanceller.IsCancellationRequested && !this.ListenerCanceller.IsCancellationRequested)
                    {
                        // Each message is read whole by its size field, however the client's writes split or join them.
                        var amountReceived = PipeMessage.ReadMessage(this.InPipe, serverBuffer);
                        // A disconnect seen after the read ends the loop even if bytes were
                        // returned.
                        if (!this.InPipe.IsConnected)
                        {
                            break;
                        }

                        if (amountReceived == 0)
                        {
                            break; // the client closed its pipe
                        }

                        // Gives the decoder an array of exactly the message length, separate from
                        // the buffer the next read reuses.
                        var curMessage = new byte[amountReceived];
                        Buffer.BlockCopy(serverBuffer, 0, curMessage, 0, amountReceived);
                        var regChange = false;
                        // Message types not matched in the switch below are read and ignored
                        // without a reply.
                        var callback = PipeMessage.InstantiatePipeMessage(curMessage);

                        // Callback packet
                        byte[] callbackMessage = null;

                        switch (callback)
                        {
                            // Only a registering request gets a reply, carrying this listener's
                            // ListenerID; an unregistering one is answered with nothing.
                            case RegisterClientPipeMessage cb:
                                cb.Incoming = false;
                                if (cb.Register)
                                {
                                    cb.RegistrationID = this.ListenerID;
                                    callbackMessage = cb.BuildMessage();
                                }

                                break;

                            // A port number of 0 or less is ignored without a reply. Otherwise the
                            // new CommId is one above the highest in use, so ids {1, 3} give 4 and
                            // an empty list gives 1.
                            case OpenCommPortPipeMessage commMessage:
                                commMessage.Incoming = false;
                                this.Service.WriteTraceEvent(TraceEventType.Information, 0, $"Opening COM{commMessage.CommPortNumber})");
                                if (commMessage.CommPortNumber > 0)
                                {
                                    var nextComPortId = 0;

                                    try
                                    {
                                        nextComPortId = this._comPorts.Any() ? this._comPorts.Select(c => c.CommId).Max() + 1 : 1;
                                        var commPortCommunicator = new CommPortCommunicator(nextComPortId, new CommPortDescription(commMessage.CommPortNumber, commMessage.BaudRate, commMessage.Parity, commMessage.DataBits, commMessage.StopBits, commMessage.Handshake), this.CommDataReceived);
                                        this._comPorts.Add(commPortCommunicator);
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Service.WriteTraceEvent(TraceEventType.Error, 1000, "Error opening comm port: " + ex.Message);
                                        // CommId 0 in the reply tells the client that opening the
                                        // port failed.
                                        nextComPortId = 0;
                                    }

                                    // report back the listeners index and allow them to refer to this port by that index
                                    commMessage.CommId = (byte)nextComPortId;
                                    this.Service.WriteTraceEvent(TraceEventType.Information, 0, $"COM{commMessage.CommPortNumber} granted commId: {nextComPortId}");
                                    callbackMessage = commMessage.BuildMessage();
                                }

                                break;

                            // An unknown CommId is ignored; no reply is sent either way, and the
                            // port is disposed after it leaves the list.
                            case CloseCommPortPipeMessage commMessage:
                                this.Service.WriteTraceEvent(TraceEventType.Information, 0, $"Closing commId: {commMessage.CommId}");
                                var toRemove = this._comPorts.FirstOrDefault(c => c.CommId == commMessage.CommId);
                                if (toRemove != null)
                                {
                                    this._comPorts.Remove(toRemove);
                                    toRemove.Dispose();
                                }

                                break;

                            case CommPayloadPipeMessage commMessage:
                                // An unknown CommId throws, and the outer catch then ends the
                                // whole listener, not just this request.
                                this.Service.WriteTraceEvent(TraceEventType.Information, 0, $"Comm Send (commId {commMessage.CommId}): {BitConverter.ToString(commMessage.Data)}");
                                (this._comPorts.FirstOrDefault(c => c.CommId == commMessage.CommId) ?? throw new InvalidOperationException("Could not find comm entry")).WriteData(commMessage.Data);
                                break;

                            case GetVersionPipeMessage cb:
                                // Updated -- return correctly
                                cb.Incoming = false;
                                callbackMessage = cb.BuildMessage();
                                break;

                            // Registering takes a new id and replies with it; unregistering drops
                            // the id if present and replies either way. Both set regChange, so the
                            // service is told after the reply is written.
                            case NetworkRegisterPipeMessage nrm:
                                {
                                    nrm.Incoming = false;
                                    if (nrm.Register)
                                    {
                                        var id = this.GetNextRegistrationID();
                                        this.RegistrationIDs.Add(id);
                                        this.IsNetmon = nrm.Netmon;
                                        nrm.RegistrationID = id;
                                        callbackMessage = nrm.BuildMessage();
                                    }
                                    else
                                    {
                                        if (this.RegistrationIDs.Contains(nrm.RegistrationID))
                                        {
                                            this.RegistrationIDs.Remove(nrm.RegistrationID);
                                        }

                                        callbackMessage = nrm.BuildMessage();
                                    }

                                    regChange = true;
                                    break;
                                }

                            // The message is first written to the service under this ListenerID,
                            // then sent on the socket. No reply goes back on the pipe.
                            case NetworkSendPipeMessage sendMessage:
                                {
                                    sendMessage.Incoming = false;
                                    this.Service.Write(sendMessage, this.ListenerID);
                                    var message = sendMessage.IEDMsg;
                                    // With SkipLoopbackSocket set, a loopback destination never
                                    // touches the socket and is written back to the service as an
                                    // incoming message with listener id -1.
                                    if (sendMessage.IP.Equals(IPAddress.Loopback) && Settings.Default.SkipLoopbackSocket)
                                    {
                                        var nm = new NetworkSendPipeMessage(sendMessage.IP, message) { Incoming = true };
                                        this.Service.Write(nm, -1);
                                        break; // Skip this message
                                    }

                                    this.Service.SendOutSocket(message, message.Length, sendMessage.IP);
                                    if (Settings.Default.messageDelayTime > 0)
                                    {
                                        Thread.Sleep(Settings.Default.messageDelayTime);
                                    }

                                    // A second copy goes out only with doubleBroadcast set and a
                                    // destination among the service's broadcast addresses. For
                                    // example, with messageDelayTime 50 and doubleDelay set, a
                                    // broadcast costs two sends and 100 ms of sleeping.
                                    if (!Settings.Default.doubleBroadcast || !this.Service.BroadcastAddresses.Contains(sendMessage.IP))
                                    {
                                        break;
                                    }

                                    this.Service.SendOutSocket(message, message.Length, sendMessage.IP);
                                    if (Settings.Default.doubleDelay && Settings.Default.messageDelayTime > 0)
                                    {
                                        Thread.Sleep(Settings.Default.messageDelayTime);
                                    }
                                    break;
                                }

                            case GetMessageNumberPipeMessage cb:
                                // Not used for the request - this is actually the response to GetNumPackets - adding response for completeness
                                callbackMessage = cb.BuildMessage();
                                break;

                            // Replies with the first address the service lists, or loopback when
                            // it lists none.
                            case GetIpAddressPipeMessage cb:
                                cb.IP = this.Service.IPAddresses.FirstOrDefault() ?? IPAddress.Loopback;
                                callbackMessage = cb.BuildMessage();
                                break;

                            case DebugPipeMessage cb:
                                // Flushing runs on a separate task; the loop does not wait for it.
                                Task.Factory.StartNew(() => cb.FlushToFile());
                                break;

                            case RegisterObjectPipeMessage cb:
                                // No reply; a repeated object id is stored once.
                                this.AddObjectRegistrationToListener(cb.ObjID);
                                break;
                        }

                        // With SynchronousPipeWriting the reply is written and flushed before the
                        // next read; otherwise BeginWrite returns at once and Outpipe_Callback
                        // completes the write.
                        if (callbackMessage != null)
                        {
                            if (Settings.Default.SynchronousPipeWriting)
                            {
                                this.OutPipe.Write(callbackMessage, 0, callbackMessage.Length);
                                this.OutPipe.Flush();
                            }
                            else
                            {
                                this.OutPipe.BeginWrite(
                                    callbackMessage,
                                    0,
                                    callbackMessage.Length,
                                    Outpipe_Callback,
                                    null);
                            }
                        }

                        if (regChange)
                        {
                            // Runs after any reply has been started, so the client's reply comes
                            // before the service's update.
                            this.Service.SetPipeHandleListener(this);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from reading, decoding or handling a message ends the loop; it
                    // is logged as event 108.
                    this.Service.WriteTraceEvent(
                        TraceEventType.Error,
                        108,
                        "Pipe listener thread exception: " + ex.Message);
                }
            }
            else
            {
                throw new InvalidOperationException("In pipe was not connected");
            }

            // Event 107 when the loop ended with neither canceller set, meaning the client left or
            // an error occurred; 11 when it was cancelled.
            this.Service.WriteTraceEvent(
                TraceEventType.Information,
                (!this.ServiceCanceller.IsCancellationRequested && !this.ListenerCanceller.IsCancellationRequested) ? 107 : 11,
                "Pipe listener finished. Listener ID " + this.ListenerID);

            // Reached on every exit of the connected branch, including after an exception.
            this.Service.RemoveListener(this);
        }

        /// <summary>
        /// EndWrite surfaces any error from the asynchronous write; on failure the listener is
        /// removed from the service.
        /// </summary>
        private void Outpipe_Callback(IAsyncResult aR)
        {
            try
            {
                this.OutPipe.EndWrite(aR);
            }
            catch (Exception ex)
            {
                this.Service.WriteTraceEvent(TraceEventType.Warning, 110, "Pipe writer callback exception. " + ex.Message);
                this.Service.RemoveListener(this);
            }
        }

        private bool HasRegistrationID(int id)
        {
            // Compares the int id against the stored byte ids.
            return this.RegistrationIDs.Any(t => t == id);
        }

        /// <summary>
        /// Add a new object registration the internal collection of object registrations
        /// </summary>
        /// <param name="objectId">the object id to add registration for</param>
        private void AddObjectRegistrationToListener(ushort objectId)
        {
            // Keeps the list free of duplicates.
            if (!ObjectRegistrations.Any(curReg => curReg == objectId))
            {
                ObjectRegistrations.Add(objectId);
            }
        }

        /// <summary>
        /// Stop the listener
        /// </summary>
        public void StopListening()
        {
            // Only signals; the loop sees it after the current read returns.
            this.ListenerCanceller.Cancel();
        }
    }
}
