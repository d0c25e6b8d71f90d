/*
 * Frames an IED message together with the IPv4 address it goes to or came from. One constructor
 * builds a message from an address and bytes and checks that it fits a frame. The other parses a
 * received frame, which must hold the 4 address bytes and at least one IED byte.
 */
namespace I_Base32.PipeMessages
{
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Type 4: IPv4 address (4 bytes, network order), then the IED message.
    /// </summary>
    public class NetworkSendPipeMessage : PipeMessage
    {
        public NetworkSendPipeMessage(IPAddress ip, byte[] iedMsg)
        {
            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new MalformedPipeMessageException("Not an IPv4 address: " + ip);
            }

            // The payload is 4 address bytes plus the IED message and must fit the 16-bit size
            // field, so the IED message may hold 1 to 65531 bytes.
            if (iedMsg.Length == 0 || iedMsg.Length > ushort.MaxValue - 4)
            {
                throw new MalformedPipeMessageException($"An IED message of {iedMsg.Length} bytes does not fit a pipe message");
            }

            this.IP = ip;
            this.IEDMsg = iedMsg;
        }

        public NetworkSendPipeMessage(byte[] buffer)
            : base(buffer, 5)
        {
            this.IP = new IPAddress(Copy(buffer, 0, 4));
            // Everything after the address is the IED message, so a 9-byte payload gives a 5-byte
            // IEDMsg.
            this.IEDMsg = Copy(buffer, 4, buffer.Length - HeaderSize - 4);
        }

        public IPAddress IP { get; }

        public byte[] IEDMsg { get; }

        protected override byte Type => 4;

        protected override byte[] BuildPayload()
        {
            return this.IP.GetAddressBytes().Concat(this.IEDMsg).ToArray();
        }
    }
}
