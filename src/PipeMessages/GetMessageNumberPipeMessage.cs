/*
 * Parses and rebuilds a four-byte message number. BitConverter reads and writes it in the
 * machine's byte order, so on little-endian hardware payload 78 56 34 12 gives 0x12345678 and
 * rebuilds as the same bytes.
 */
namespace I_Base32.PipeMessages
{
    using System;

    /// <summary>
    /// Type 5: message number (4 bytes), sent back as it came.
    /// </summary>
    public class GetMessageNumberPipeMessage : PipeMessage
    {
        public GetMessageNumberPipeMessage(byte[] buffer)
            : base(buffer, 4)
        {
            this.MessageNumber = BitConverter.ToInt32(buffer, HeaderSize);
        }

        public int MessageNumber { get; }

        protected override byte Type => 5;

        protected override byte[] BuildPayload()
        {
            return BitConverter.GetBytes(this.MessageNumber);
        }
    }
}
