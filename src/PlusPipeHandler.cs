namespace I_Base32
{
    using System;
    using System.Diagnostics;
    using System.IO.Pipes;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    using I_Base32.PipeMessages;
    using I_Base32.Properties;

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
    public class PlusPipeHandler
    {
        private const int BufferSize = PipeMessage.MaxMessageSize;

        #region Constructors

        /// <summary>
        /// Stops only this listener; the service canceller passed in stops all listeners.
        /// </summary>
        private CancellationTokenSource ListenerCanceller { get; } = new CancellationTokenSource();

        public PlusPipeHandler(IIednetService service, CancellationTokenSource serviceCanceller, byte listenerId, NamedPipeServerStream pipe)
        {
            this.Service = service;
            this.ServiceCanceller = serviceCanceller;
            this.Pipe = pipe;
            this.ListenerID = listenerId;
            // The task is created but not started; the owner must call Start on PipeListenerTask.
            this.PipeListenerTask = new Task(this.ListenToClientPipeData, TaskCreationOptions.LongRunning);
        }
        #endregion

        public byte ListenerID { get; set; }

        public Task PipeListenerTask { get; }

        public NamedPipeServerStream Pipe { get; }

        private CancellationTokenSource ServiceCanceller { get; }

        public IIednetService Service { get; }

        private void ListenToClientPipeData()
        {
            try
            {
                var serverBuffer = new byte[BufferSize];
                // Each message is read whole by its size field, however the client's writes split or join them.
                while (this.Pipe.IsConnected && !this.ServiceCanceller.IsCancellationRequested && !this.ListenerCanceller.IsCancellationRequested)
                {
                    var amountReceived = PipeMessage.ReadMessage(this.Pipe, serverBuffer);
                    if (!this.Pipe.IsConnected)
                    {
                        break;
                    }

                    if (amountReceived == 0)
                    {
                        break; // the client closed its pipe
                    }

                    var curMessage = new byte[amountReceived];
                    Buffer.BlockCopy(serverBuffer, 0, curMessage, 0, amountReceived);
                    // Parsing errors throw out of the loop and end this listener.
                    var callback = PipeMessage.InstantiatePipeMessage(curMessage);

                    // Callback packet
                    byte[] callbackMessage = null;

                    switch (callback)
                    {
                        case RegisterClientPipeMessage cb:
                            {
                                cb.Incoming = false;
                                // An unregister request gets no reply; a register request is
                                // answered with this listener's own id.
                                if (cb.Register)
                                {
                                    cb.RegistrationID = this.ListenerID;
                                    callbackMessage = cb.BuildMessage();
                                }

                                break;
                            }

                        case GetVersionPipeMessage cb:
                            // Updated -- return correctly
                            cb.Incoming = false;
                            callbackMessage = cb.BuildMessage();
                            break;

                        case NetworkSendPipeMessage sendMessage:
                            {
                                sendMessage.Incoming = false;
                                // The outgoing message is first passed to the service with this
                                // listener's id so other clients can see it.
                                this.Service.Write(sendMessage, this.ListenerID);
                                var message = sendMessage.IEDMsg;
                                // Loopback sends never reach the socket; they are looped back to
                                // local clients as an incoming message with id -1.
                                if (sendMessage.IP.Equals(IPAddress.Loopback))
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

                                // Only when double broadcast is enabled and the target is one of
                                // the current broadcast addresses is the datagram sent a second
                                // time.
                                if (!Settings.Default.doubleBroadcast || !this.Service.BroadcastAddresses.Contains(sendMessage.IP))
                                {
                                    break;
                                }

                                this.Service.SendOutSocket(message, message.Length, sendMessage.IP);
                                // The delay after the second send applies only when doubleDelay is
                                // also set.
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

                        case DebugPipeMessage cb:
                            // Flushing to file runs in the background so a slow disk does not
                            // block the pipe loop.
                            Task.Factory.StartNew(() => cb.FlushToFile());
                            break;
                    }

                    // A null callback means the request needs no reply.
                    this.WriteToClient(callbackMessage);
                }
            }
            catch (Exception ex)
            {
                this.Service.WriteTraceEvent(
                    TraceEventType.Error,
                    108,
                    "Pipe listener thread exception: " + ex.Message);
            }
            // Event id 107 marks an end with no cancellation, and 11 marks a requested stop.
            this.Service.WriteTraceEvent(
                TraceEventType.Information,
                (!this.ServiceCanceller.IsCancellationRequested && !this.ListenerCanceller.IsCancellationRequested) ? 107 : 11,
                "Plus Pipe listener finished. Listener ID " + this.ListenerID);
        }

        /// <summary>
        /// Writes the specified byte array to the client through the client pipe
        /// </summary>
        /// <param name="messageToDeliver">a serialized protocol buffer payload</param>
        public void WriteToClient(byte[] messageToDeliver)
        {
            if (messageToDeliver != null)
            {
                this.Pipe.Write(messageToDeliver, 0, messageToDeliver.Length);
            }
        }

        /// <summary>
        /// Stop the listener
        /// </summary>
        public void StopListening()
        {
            this.ListenerCanceller.Cancel();
        }
    }
}
