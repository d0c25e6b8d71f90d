/*
 * Contract that the port combo and pipe listeners call back into: writing pipe messages under a
 * listener id, sending UDP datagrams, listing local and broadcast addresses, trace logging, and
 * setting or removing listeners.
 */
namespace I_Base32
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;

    using I_Base32.PipeMessages;
    using I_Base32.Serial;

    public interface IIednetService
    {
        IEnumerable<IPAddress> BroadcastAddresses { get; }

        void SendOutSocket(byte[] message, int length, IPAddress whereToGo);

        IEnumerable<IPAddress> IPAddresses { get; }

        void StopListeningAndKillSockets();

        void RemoveListener(PlusPipeHandler listener);

        void RemoveListener(LegacyPipeHandleListener listener);

        void SetPipeHandleListener(LegacyPipeHandleListener pipeHandleListener);

        void WriteTraceEvent(TraceEventType traceEventType, int number, string message);

        void Write(PipeMessage message, int listenerId);
    }
}
