/*
 * Parses and rebuilds a two-byte object id in the machine's byte order. Payload 34 12 gives 0x1234
 * on little-endian hardware, and any later payload bytes are ignored.
 */
namespace I_Base32.PipeMessages
{
    using System;

    /// <summary>
    /// Type 8: object id (2 bytes).
    /// </summary>
    public class RegisterObjectPipeMessage : PipeMessage
    {
        public RegisterObjectPipeMessage(byte[] buffer)
            : base(buffer, 2)
        {
            this.ObjID = BitConverter.ToUInt16(buffer, HeaderSize);
        }

        public ushort ObjID { get; }

        protected override byte Type => 8;

        protected override byte[] BuildPayload()
        {
            return BitConverter.GetBytes(this.ObjID);
        }
    }
}
