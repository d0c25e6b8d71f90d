/*
 * Parses and rebuilds a client registration: a register flag byte, then a four-byte registration
 * id in machine byte order. Payload 01 2a 00 00 00 reads as register with id 42 on little-endian
 * hardware.
 */
namespace I_Base32.PipeMessages
{
    using System;

    /// <summary>
    /// Type 1: register (1 byte), registration id (4 bytes).
    /// </summary>
    public class RegisterClientPipeMessage : PipeMessage
    {
        public RegisterClientPipeMessage(byte[] buffer)
            : base(buffer, 5)
        {
            // Any nonzero byte counts as true, and BuildPayload writes true back as 1.
            this.Register = buffer[HeaderSize] != 0;
            this.RegistrationID = BitConverter.ToInt32(buffer, HeaderSize + 1);
        }

        public bool Register { get; set; }

        public int RegistrationID { get; set; }

        protected override byte Type => 1;

        protected override byte[] BuildPayload()
        {
            var payload = new byte[5];
            payload[0] = (byte)(this.Register ? 1 : 0);
            BitConverter.GetBytes(this.RegistrationID).CopyTo(payload, 1);
            return payload;
        }
    }
}
