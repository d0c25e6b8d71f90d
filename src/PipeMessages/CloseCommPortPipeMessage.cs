/*
 * Parses and rebuilds the close request for a serial link, whose payload is one comm id byte; any
 * later payload bytes are ignored and dropped on rebuild.
 */
namespace I_Base32.PipeMessages
{
    /// <summary>
    /// Type 10: comm id (1 byte).
    /// </summary>
    public class CloseCommPortPipeMessage : PipeMessage
    {
        public CloseCommPortPipeMessage(byte[] buffer)
            : base(buffer, 1)
        {
            this.CommId = buffer[HeaderSize];
        }

        public byte CommId { get; }

        protected override byte Type => 10;

        protected override byte[] BuildPayload()
        {
            return new[] { this.CommId };
        }
    }
}
