namespace I_Base32.PipeMessages
{
    using System;
    using System.IO;

    /// <summary>
    /// A message on the pipes, framed as
    ///     [type (1 byte)][size (2 bytes)][payload (size bytes)]
    /// The type is held in the low seven bits; the high bit is set when the message is incoming.
    /// The size is the payload's length, unsigned and little-endian.
    /// </summary>
    public abstract class PipeMessage
    {
        public const int HeaderSize = 3;

        /// <summary>
        /// The longest message: a header and the largest payload its size field can give.
        /// </summary>
        public const int MaxMessageSize = HeaderSize + ushort.MaxValue;

        private const int IncomingFlag = 0x80;

        protected PipeMessage()
        {
        }

        /// <summary>
        /// Reads the incoming flag of a whole message whose payload must hold at least
        /// <paramref name="payloadSize"/> bytes.
        /// </summary>
        protected PipeMessage(byte[] buffer, int payloadSize)
        {
            if (buffer.Length < HeaderSize + payloadSize)
            {
                throw new MalformedPipeMessageException($"Payload of type {this.Type} needs {payloadSize} bytes");
            }

            this.Incoming = (buffer[0] & IncomingFlag) != 0;
        }

        public bool Incoming { get; set; }

        protected abstract byte Type { get; }

        public static void BuildHeader(int type, bool incoming, ref byte[] buffer)
        {
            var size = buffer.Length - HeaderSize;
            buffer[0] = (byte)((type & ~IncomingFlag) | (incoming ? IncomingFlag : 0));
            buffer[1] = (byte)size;
            buffer[2] = (byte)(size >> 8);
        }

        public static PipeMessage InstantiatePipeMessage(byte[] bytes)
        {
            if (bytes.Length < HeaderSize)
            {
                throw new MalformedPipeMessageException("Pipe message shorter than its header");
            }

            if ((bytes[1] | (bytes[2] << 8)) != bytes.Length - HeaderSize)
            {
                throw new MalformedPipeMessageException("Pipe message size does not match its payload");
            }

            switch (bytes[0] & ~IncomingFlag)
            {
                case 1: return new RegisterClientPipeMessage(bytes);
                case 2: return new GetVersionPipeMessage(bytes);
                case 3: return new NetworkRegisterPipeMessage(bytes);
                case 4: return new NetworkSendPipeMessage(bytes);
                case 5: return new GetMessageNumberPipeMessage(bytes);
                case 6: return new GetIpAddressPipeMessage(bytes);
                case 7: return new DebugPipeMessage(bytes);
                case 8: return new RegisterObjectPipeMessage(bytes);
                case 9: return new OpenCommPortPipeMessage(bytes);
                case 10: return new CloseCommPortPipeMessage(bytes);
                case 11: return new CommPayloadPipeMessage(bytes);
                default: throw new MalformedPipeMessageException("Unknown pipe message type " + (bytes[0] & ~IncomingFlag));
            }
        }

        /// <summary>
        /// Reads one whole message, as its size field gives it, into <paramref name="buffer"/>, which must
        /// hold <see cref="MaxMessageSize"/> bytes, and returns its length; 0 when the stream ends first.
        /// </summary>
        public static int ReadMessage(Stream stream, byte[] buffer)
        {
            var length = HeaderSize;
            for (var read = 0; read < length;)
            {
                var amountRead = stream.Read(buffer, read, length - read);
                if (amountRead == 0)
                {
                    return 0;
                }

                read += amountRead;
                if (read == HeaderSize)
                {
                    length += buffer[1] | (buffer[2] << 8);
                }
            }

            return length;
        }

        public byte[] BuildMessage()
        {
            var payload = this.BuildPayload();
            var message = new byte[HeaderSize + payload.Length];
            Buffer.BlockCopy(payload, 0, message, HeaderSize, payload.Length);
            BuildHeader(this.Type, this.Incoming, ref message);
            return message;
        }

        protected abstract byte[] BuildPayload();

        /// <summary>
        /// Copies <paramref name="count"/> bytes of the payload from <paramref name="offset"/> on.
        /// </summary>
        protected static byte[] Copy(byte[] buffer, int offset, int count)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(buffer, HeaderSize + offset, copy, 0, count);
            return copy;
        }

        public class MalformedPipeMessageException : Exception
        {
            public MalformedPipeMessageException(string message)
                : base(message)
            {
            }
        }
    }
}
