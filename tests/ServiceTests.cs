/*
 * Checks the service's socket setup and teardown under the shared collection fixture. One test
 * builds a second SvcMain on ports 3148 and 3149 and waits for its event 4. A UDP bind probe then
 * shows the ports are taken, and free again after StopListeningAndKillSockets. The other test sets
 * a send list two ports long and expects construction to throw and to log event 99 once.
 */
namespace I_Base32.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    using Xunit;

    [Collection("service")]
    public class ServiceTests
    {
        [Fact]
        public void StopListeningAndKillSockets_FreesTheSendAndReceivePorts()
        {
            using (ServiceFixture.Set("sendSocketPort", "3149"))
            using (ServiceFixture.Set("recvSocketPort", "3148"))
            {
                // The count is read first, so the wait below only succeeds on the new service's
                // own event 4.
                var opened = ServiceFixture.EventCount(4);
                var service = new SvcMain();
                Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.EventCount(4) > opened));
                Assert.False(CanBind(3148));
                Assert.False(CanBind(3149));

                service.StopListeningAndKillSockets();
                Assert.True(CanBind(3148));
                Assert.True(CanBind(3149));
            }
        }

        [Fact]
        public void UnequalPortLists_StopTheServiceAtConstruction()
        {
            using (ServiceFixture.Set("sendSocketPort", "3149,3151"))
            {
                var logged = ServiceFixture.EventCount(99, "Invalid send/receive port configuration");
                // With the send list now two ports long and unequal to the receive list, the
                // constructor logs event 99 and throws. The count check is relative because
                // earlier tests may have logged the same text.
                var error = Assert.Throws<InvalidOperationException>(() => new SvcMain());
                Assert.Equal("Send/Receive Port Configuration Invalid", error.Message);
                Assert.Equal(logged + 1, ServiceFixture.EventCount(99, "Invalid send/receive port configuration"));
            }
        }

        /// <summary>
        /// A port counts as free only if a UDP socket can bind it on any address. The socket is
        /// closed again at once, and a SocketException means the port is taken.
        /// </summary>
        private static bool CanBind(int port)
        {
            try
            {
                // Without exclusive use, Mono's sockets may share a port that is bound already.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, port));
                }

                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
