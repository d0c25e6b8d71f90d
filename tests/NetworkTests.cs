/*
 * Checks how the running service relays IED messages between UDP port 3048 on loopback and its
 * legacy and plus pipe clients, including the order in which each client receives the copies. The
 * tests belong to the service collection, so xUnit does not run them in parallel with the other
 * tests of that collection.
 */
namespace I_Base32.Tests
{
    using System.Net;
    using System.Net.Sockets;

    using I_Base32.PipeMessages;
    using Xunit;

    [Collection("service")]
    public class NetworkTests
    {
        private static readonly byte[] IedMessage = { 0xAB, 0xCD, 0xEF };

        private static readonly byte[] LoopbackSend = ServiceFixture.Message(4, 127, 0, 0, 1, 0xAB, 0xCD, 0xEF);

        [Fact]
        public void Datagram_ReachesEveryClientAsIncoming()
        {
            using (var legacy = new LegacyClient())
            using (var plus = new PlusClient())
            using (var sender = new UdpClient())
            {
                // A datagram from loopback should reach each client as an incoming type 4 message
                // carrying the sender's address and the datagram bytes.
                sender.Send(IedMessage, IedMessage.Length, new IPEndPoint(IPAddress.Loopback, 3048));
                AssertIncoming(legacy.Data);
                AssertIncoming(plus.Reader);
            }
        }

        [Fact]
        public void LegacyLoopbackSend_ReachesPlusAndNetmonAsSent_AndEveryClientIncoming()
        {
            using (var sender = new LegacyClient())
            using (var netmon = new LegacyClient())
            using (var plus = new PlusClient())
            {
                // Registers with register and netmon set and id 0, and reads the reply from Up
                // before the send, so only relayed messages remain on Data.
                netmon.Send(ServiceFixture.Message(3, 1, 1, 0));
                netmon.Up.Next<NetworkRegisterPipeMessage>();

                sender.Send(LoopbackSend);
                // Each observer should get the sent copy first and then the incoming copy that the
                // loopback send produces.
                AssertSent(plus.Reader);
                AssertSent(netmon.Data);
                AssertIncoming(plus.Reader);
                AssertIncoming(netmon.Data);
                // A client that is not netmon sees only the incoming copy.
                AssertIncoming(sender.Data);
            }
        }

        [Fact]
        public void LoopbackSend_GoesOutTheSocketOnlyForALegacyClientWithoutSkipLoopbackSocket()
        {
            using (var legacy = new LegacyClient())
            using (var plus = new PlusClient())
            using (var other = new LegacyClient())
            {
                // The event 5 count before any send; a plus client's loopback send is expected to
                // leave it unchanged.
                var received = ServiceFixture.EventCount(5);
                plus.Send(LoopbackSend);
                AssertIncoming(other.Data);
                AssertIncoming(plus.Reader);
                Assert.Equal(received, ServiceFixture.EventCount(5));

                // Within this block SkipLoopbackSocket is off, so the legacy send is expected to
                // add exactly one event 5 while the clients still get their copies.
                using (ServiceFixture.Set("SkipLoopbackSocket", false))
                {
                    legacy.Send(LoopbackSend);
                    AssertSent(plus.Reader);
                    AssertIncoming(other.Data);
                    Assert.Equal(received + 1, ServiceFixture.EventCount(5));
                }
            }
        }

        [Fact]
        public void NetworkRegister_TakesIdsFromTheClientsOwnPool()
        {
            using (var first = new LegacyClient())
            using (var second = new LegacyClient())
            {
                // Ids come from a pool for each client: the first client gets 1 and then 2, and
                // the second client starts again at 1.
                Assert.Equal(1, Register(first, 1));
                Assert.Equal(2, Register(first, 1));
                Assert.Equal(1, Register(second, 1));

                // Unregisters id 1 (register 0, netmon 0, id 1); the next registration takes the
                // freed 1 back, and the one after that goes on at 3 because 2 is still held.
                first.Send(ServiceFixture.Message(3, 0, 0, 1));
                Assert.False(first.Up.Next<NetworkRegisterPipeMessage>().Register);
                Assert.Equal(1, Register(first, 1));
                Assert.Equal(3, Register(first, 1));
            }
        }

        [Fact]
        public void EmptyDatagram_IsRejectedAsMalformed()
        {
            using (var plus = new PlusClient())
            using (var sender = new UdpClient())
            {
                // An empty datagram should add exactly one event 101, and the datagram after it
                // should still be relayed, which shows that reception goes on after a rejection.
                var rejected = ServiceFixture.EventCount(101);
                sender.Send(new byte[0], 0, new IPEndPoint(IPAddress.Loopback, 3048));
                Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.EventCount(101) == rejected + 1));

                sender.Send(IedMessage, IedMessage.Length, new IPEndPoint(IPAddress.Loopback, 3048));
                AssertIncoming(plus.Reader);
            }
        }

        private static byte Register(LegacyClient client, byte netmon)
        {
            // Sends type 3 with register set, the given netmon flag and id 0, and returns the id
            // that the reply assigns.
            client.Send(ServiceFixture.Message(3, 1, netmon, 0));
            return client.Up.Next<NetworkRegisterPipeMessage>().RegistrationID;
        }

        private static void AssertSent(MessageReader reader)
        {
            // The sent copy must equal, byte for byte, the frame the sender wrote.
            Assert.Equal(LoopbackSend, reader.NextRaw());
        }

        private static void AssertIncoming(MessageReader reader)
        {
            var message = reader.Next<NetworkSendPipeMessage>();
            Assert.True(message.Incoming);
            Assert.Equal(IPAddress.Loopback, message.IP);
            Assert.Equal(IedMessage, message.IEDMsg);
        }
    }
}
