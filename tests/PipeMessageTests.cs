/*
 * Unit-tests the pipe message format without the service. Each type must parse and rebuild to
 * identical bytes, and fields must sit at their offsets. Frames that are short, carry a wrong
 * size, name an unknown type or are too short for their type must throw.
 */
namespace I_Base32.Tests
{
    using System;
    using System.Linq;
    using System.Net;

    using I_Base32.PipeMessages;
    using Xunit;

    public class PipeMessageTests
    {
        /// <summary>
        /// Each hex string is a whole frame; the leading 81, 84 and 8b carry the incoming flag,
        /// which must survive the round trip like every payload byte.
        /// </summary>
        [Theory]
        [InlineData(typeof(RegisterClientPipeMessage), "81 05 00 01 2a 00 00 00")]
        [InlineData(typeof(NetworkRegisterPipeMessage), "03 03 00 01 01 05")]
        [InlineData(typeof(NetworkSendPipeMessage), "84 06 00 0a 01 02 03 ab cd")]
        [InlineData(typeof(GetMessageNumberPipeMessage), "05 04 00 78 56 34 12")]
        [InlineData(typeof(GetIpAddressPipeMessage), "06 04 00 c0 a8 01 02")]
        [InlineData(typeof(DebugPipeMessage), "07 02 00 68 69")]
        [InlineData(typeof(RegisterObjectPipeMessage), "08 02 00 34 12")]
        [InlineData(typeof(OpenCommPortPipeMessage), "09 0a 00 05 80 25 00 00 02 07 01 02 03")]
        [InlineData(typeof(CloseCommPortPipeMessage), "0a 01 00 03")]
        [InlineData(typeof(CommPayloadPipeMessage), "8b 03 00 03 41 42")]
        public void EachType_SurvivesBuildAndInstantiate(Type type, string hex)
        {
            var bytes = Bytes(hex);
            var message = PipeMessage.InstantiatePipeMessage(bytes);
            Assert.IsType(type, message);
            Assert.Equal(bytes, message.BuildMessage());
        }

        [Fact]
        public void Fields_StandWhereTheFormatPutsThem()
        {
            // A version request with an empty payload rebuilds as a reply of 3 header bytes plus
            // four 2-byte fields, 11 bytes in all, with the major version first.
            var version = PipeMessage.InstantiatePipeMessage(Bytes("02 00 00")).BuildMessage();
            Assert.Equal(11, version.Length);
            Assert.Equal((ushort)typeof(SvcMain).Assembly.GetName().Version.Major, BitConverter.ToUInt16(version, 3));

            var open = (OpenCommPortPipeMessage)PipeMessage.InstantiatePipeMessage(Bytes("09 0a 00 05 80 25 00 00 02 07 01 02 03"));
            Assert.Equal(
                new object[] { (byte)5, 9600, System.IO.Ports.Parity.Even, (byte)7, System.IO.Ports.StopBits.One, System.IO.Ports.Handshake.RequestToSend, (byte)3 },
                new object[] { open.CommPortNumber, open.BaudRate, open.Parity, open.DataBits, open.StopBits, open.Handshake, open.CommId });

            // 300 IED bytes plus 4 address bytes make a payload of 304 = 0x130, so the size field
            // reads 30 01 and the frame is 307 bytes; with Incoming set, the type byte is 0x84.
            var send = new NetworkSendPipeMessage(IPAddress.Parse("10.1.2.3"), Enumerable.Repeat((byte)7, 300).ToArray()) { Incoming = true };
            var built = send.BuildMessage();
            Assert.Equal(Bytes("84 30 01 0a 01 02 03"), built.Take(7).ToArray());
            Assert.Equal(307, built.Length);

            // Clearing Incoming drops the high bit and leaves plain type 4.
            send.Incoming = false;
            Assert.Equal(0x04, send.BuildMessage()[0]);
        }

        /// <summary>
        /// In order: no header, a partial header, size 6 with only 5 payload bytes, unknown type
        /// 127, a type 1 payload of 4 bytes where 5 are needed, and a type 4 payload with an
        /// address but no IED byte.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("01 05")]
        [InlineData("01 06 00 01 2a 00 00 00")]
        [InlineData("7f 00 00")]
        [InlineData("01 04 00 01 2a 00 00")]
        [InlineData("04 04 00 0a 01 02 03")]
        public void MalformedBytes_Throw(string hex)
        {
            Assert.Throws<PipeMessage.MalformedPipeMessageException>(() => PipeMessage.InstantiatePipeMessage(Bytes(hex)));
        }

        [Fact]
        public void NetworkSendThatCannotBeFramed_Throws()
        {
            // The IED message may hold 1 to 65531 bytes: 0 bytes, 65532 bytes and an IPv6 address
            // throw, and 65531 bytes give a 65538-byte frame, the largest the size field allows.
            var ip = IPAddress.Parse("10.1.2.3");
            Assert.Throws<PipeMessage.MalformedPipeMessageException>(() => new NetworkSendPipeMessage(ip, new byte[0]));
            Assert.Throws<PipeMessage.MalformedPipeMessageException>(() => new NetworkSendPipeMessage(ip, new byte[ushort.MaxValue - 3]));
            Assert.Throws<PipeMessage.MalformedPipeMessageException>(() => new NetworkSendPipeMessage(IPAddress.IPv6Loopback, new byte[1]));
            Assert.Equal(ushort.MaxValue + 3, new NetworkSendPipeMessage(ip, new byte[ushort.MaxValue - 4]).BuildMessage().Length);
        }

        private static byte[] Bytes(string hex)
        {
            // Splits on spaces and parses each token as hex, so an empty string gives an empty
            // array.
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
        }
    }
}
