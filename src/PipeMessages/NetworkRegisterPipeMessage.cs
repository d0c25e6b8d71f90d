/*
 * Parses and rebuilds a three-byte network registration: two flag bytes, then a one-byte
 * registration id. Payload 01 01 05 reads as register, netmon and id 5, and any later bytes are
 * ignored.
 */
namespace I_Base32.PipeMessages
{
    /// <summary>
    /// Type 3: register (1 byte), netmon (1 byte), registration id (1 byte).
    /// </summary>
    public class NetworkRegisterPipeMessage : PipeMessage
    {
        public NetworkRegisterPipeMessage(byte[] buffer)
            : base(buffer, 3)
        {
            // Any nonzero byte reads as true, while BuildPayload writes true back as 1, so a flag
            // byte of 2 rebuilds as 1.
            this.Register = buffer[HeaderSize] != 0;
            this.Netmon = buffer[HeaderSize + 1] != 0;
            this.RegistrationID = buffer[HeaderSize + 2];
        }

        public bool Register { get; set; }

        public bool Netmon { get; set; }

        public byte RegistrationID { get; set; }

        protected override byte Type => 3;

        protected override byte[] BuildPayload()
        {
            return new[] { (byte)(this.Register ? 1 : 0), (byte)(this.Netmon ? 1 : 0), this.RegistrationID };
        }
    }
}
