/*
 * Carries serial data for one comm id in either direction. The parsing constructor takes the first
 * payload byte as the id and copies the rest as Data, and the empty constructor lets a sender fill
 * both properties before BuildMessage.
 */
namespace I_Base32.PipeMessages
{
    using System.Linq;

    /// <summary>
    /// Type 11: comm id (1 byte), then the data.
    /// </summary>
    public class CommPayloadPipeMessage : PipeMessage
    {
        public CommPayloadPipeMessage()
        {
        }

        public CommPayloadPipeMessage(byte[] buffer)
            : base(buffer, 1)
        {
            this.CommId = buffer[HeaderSize];
            // The payload length minus the id byte, so a payload holding only the id leaves Data
            // as an empty array.
            this.Data = Copy(buffer, 1, buffer.Length - HeaderSize - 1);
        }

        public byte CommId { get; set; }

        public byte[] Data { get; set; }

        protected override byte Type => 11;

        protected override byte[] BuildPayload()
        {
            return new[] { this.CommId }.Concat(this.Data).ToArray();
        }
    }
}
