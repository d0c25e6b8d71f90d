namespace I_Base32.PipeMessages
{
    using System.Net;

    /// <summary>
    /// Type 6: the request may be empty; the reply carries the IPv4 address (4 bytes).
    /// </summary>
    public class GetIpAddressPipeMessage : PipeMessage
    {
        public GetIpAddressPipeMessage(byte[] buffer)
            : base(buffer, 0)
        {
            if (buffer.Length >= HeaderSize + 4)
            {
                this.IP = new IPAddress(Copy(buffer, 0, 4));
            }
        }

        public IPAddress IP { get; set; }

        protected override byte Type => 6;

        protected override byte[] BuildPayload()
        {
            return this.IP.GetAddressBytes();
        }
    }
}
