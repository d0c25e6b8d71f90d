/*
 * Parses and rebuilds the request to open a serial port. Its ten-byte payload is read field by
 * field at fixed offsets, and BuildPayload writes the fields back at the same offsets, so a parsed
 * request rebuilds byte for byte.
 */
namespace I_Base32.PipeMessages
{
    using System;
    using System.IO.Ports;

    /// <summary>
    /// Type 9: port number (1), baud rate (4), parity (1), data bits (1), stop bits (1), handshake (1)
    /// and comm id (1); parity, stop bits and handshake hold the values of System.IO.Ports' enums.
    /// </summary>
    public class OpenCommPortPipeMessage : PipeMessage
    {
        public OpenCommPortPipeMessage(byte[] buffer)
            : base(buffer, 10)
        {
            this.CommPortNumber = buffer[HeaderSize];
            // The baud rate fills payload offsets 1 to 4 in machine byte order, so 80 25 00 00
            // gives 9600 on little-endian hardware.
            this.BaudRate = BitConverter.ToInt32(buffer, HeaderSize + 1);
            // With payload 05 80 25 00 00 02 07 01 02 03, the remaining bytes give Parity.Even
            // (2), 7 data bits, StopBits.One (1), Handshake.RequestToSend (2) and comm id 3.
            this.Parity = (Parity)buffer[HeaderSize + 5];
            this.DataBits = buffer[HeaderSize + 6];
            this.StopBits = (StopBits)buffer[HeaderSize + 7];
            this.Handshake = (Handshake)buffer[HeaderSize + 8];
            this.CommId = buffer[HeaderSize + 9];
        }

        public byte CommPortNumber { get; }

        public int BaudRate { get; }

        public Parity Parity { get; }

        public byte DataBits { get; }

        public StopBits StopBits { get; }

        public Handshake Handshake { get; }

        /// <summary>
        /// Of all the fields, only the comm id can be changed after parsing.
        /// </summary>
        public byte CommId { get; set; }

        protected override byte Type => 9;

        protected override byte[] BuildPayload()
        {
            var payload = new byte[10];
            payload[0] = this.CommPortNumber;
            BitConverter.GetBytes(this.BaudRate).CopyTo(payload, 1);
            payload[5] = (byte)this.Parity;
            payload[6] = this.DataBits;
            payload[7] = (byte)this.StopBits;
            payload[8] = (byte)this.Handshake;
            payload[9] = this.CommId;
            return payload;
        }
    }
}
