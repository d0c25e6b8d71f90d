/*
 * Drives the running service over its pipes with legacy and plus clients. It covers registration,
 * replies to version, address and message number requests, several messages in one write, debug
 * text reaching the log file, reuse of freed ids, and the end of a listener after a malformed
 * request. These tests share the service collection, so they do not run in parallel with the
 * network tests.
 */
namespace I_Base32.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;

    using I_Base32.PipeMessages;
    using Xunit;

    [Collection("service")]
    public class PipeProtocolTests
    {
        [Fact]
        public void ServesBothProtocols_AndDropsClientsThatClose()
        {
            // Clients of earlier tests are dropped first, so no lower id is freed meanwhile.
            Thread.Sleep(500);
            // The ids and the drop-event counts are taken while both clients are connected, so the
            // later waits can tell when these two listeners have been dropped.
            int listenerId, plusId, dropped, plusDropped;
            using (var legacy = new LegacyClient())
            using (var plus = new PlusClient())
            {
                listenerId = legacy.ListenerId;
                plusId = plus.Registration.RegistrationID;
                dropped = ServiceFixture.EventCount(0, $"Dropping Listener {listenerId}");
                plusDropped = ServiceFixture.EventCount(107, $"Plus Pipe listener finished. Listener ID {plusId}");
                Assert.True(plus.Registration.Incoming);
                Assert.True(plus.Registration.Register);
                Assert.NotEqual(listenerId, plusId);
            }

            // New clients connect only after both drops are seen, and they are expected to get the
            // freed ids back.
            Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.EventCount(0, $"Dropping Listener {listenerId}") > dropped));
            Assert.True(ServiceFixture.WaitFor(() => ServiceFixture.EventCount(107, $"Plus Pipe listener finished. Listener ID {plusId}") > plusDropped));
            using (var next = new LegacyClient())
            using (var nextPlus = new PlusClient())
            {
                Assert.Equal(listenerId, next.ListenerId);
                Assert.Equal(plusId, nextPlus.Registration.RegistrationID);
            }
        }

        [Fact]
        public void LegacyClient_RegistersAndIsAnswered()
        {
            using (var client = new LegacyClient())
            {
                // The listener id is expected to lie in 1 to 255.
                Assert.InRange(client.ListenerId, 1, 255);

                client.Send(ServiceFixture.Message(2));
                Assert.Equal(ExpectedVersion(), client.Up.NextRaw());

                client.Send(ServiceFixture.Message(6));
                // The expected address is the first one the provider lists, or loopback when it
                // lists none.
                var expectedIp = IpProvider.GetIpInfos().Select(a => a.Address).FirstOrDefault() ?? IPAddress.Loopback;
                Assert.Equal(expectedIp, client.Up.Next<GetIpAddressPipeMessage>().IP);

                // Message number 0x12345678, sent in little-endian order, should come back
                // unchanged.
                client.Send(ServiceFixture.Message(5, 0x78, 0x56, 0x34, 0x12));
                Assert.Equal(0x12345678, client.Up.Next<GetMessageNumberPipeMessage>().MessageNumber);

                // Two messages in one write are both taken.
                client.Send(ServiceFixture.Message(8, 0x07, 0x00).Concat(ServiceFixture.Message(2)).ToArray());
                // Registering object 7 draws no reply, so the next reply is the version answer
                // from the same write.
                Assert.Equal(ExpectedVersion(), client.Up.NextRaw());
                AssertDebugTextIsFlushed(client.Send);

                // The listener is still there after requests that have no reply.
                Assert.Equal(client.ListenerId, client.Register());
            }
        }

        [Fact]
        public void PlusClient_RegistersAndIsAnswered()
        {
            using (var client = new PlusClient())
            {
                // Sends type 1 with register set and id 0; the reply is not flagged incoming and
                // carries the id the plus client received when it connected.
                client.Send(ServiceFixture.Message(1, 1, 0, 0, 0, 0));
                var reply = client.Reader.Next<RegisterClientPipeMessage>();
                Assert.False(reply.Incoming);
                Assert.Equal(client.Registration.RegistrationID, reply.RegistrationID);

                // Each of two version requests in one write must get its own reply.
                client.Send(ServiceFixture.Message(2).Concat(ServiceFixture.Message(2)).ToArray());
                Assert.Equal(ExpectedVersion(), client.Reader.NextRaw());
                Assert.Equal(ExpectedVersion(), client.Reader.NextRaw());

                AssertDebugTextIsFlushed(client.Send);
            }
        }

        [Fact]
        public void MalformedRequest_EndsThatClientsListener()
        {
            using (var legacy = new LegacyClient())
            using (var plus = new PlusClient())
            {
                // Type 127 with an empty payload is unknown, so the legacy client's Up pipe is
                // expected to close.
                legacy.Send(new byte[] { 0x7F, 0, 0 });
                Assert.True(ServiceFixture.WaitFor(() => legacy.Up.Closed));

                plus.Send(new byte[] { 0x7F, 0, 0 });
                // The plus pipe is not checked for closing; instead, a later version request must
                // get no reply within 1000 ms.
                Thread.Sleep(200);
                plus.Send(ServiceFixture.Message(2));
                Assert.Null(plus.Reader.NextRaw(1000));
            }
        }

        private static byte[] ExpectedVersion()
        {
            // Builds the expected reply the same way GetVersionPipeMessage does: four 2-byte
            // version fields framed as type 2.
            var version = typeof(SvcMain).Assembly.GetName().Version;
            return ServiceFixture.Message(
                2,
                new[] { version.Major, version.Minor, version.Build, version.Revision }.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray());
        }

        private static void AssertDebugTextIsFlushed(Action<byte[]> send)
        {
            // Longer than one 8 KB read.
            var text = "debug text " + Guid.NewGuid() + new string('.', 9000);
            // The Guid makes the text unique, so a line left in the log by an earlier run cannot
            // satisfy the check.
            send(ServiceFixture.Message(7, Encoding.UTF8.GetBytes(text)));
            // The file is read with write sharing, so the service's append is never refused meanwhile.
            Assert.True(ServiceFixture.WaitFor(() =>
            {
                // OpenOrCreate lets the poll run even before the service has created the file.
                using (var reader = new StreamReader(new FileStream(DebugPipeMessage.DebugFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Contains(text);
                }
            }));
        }
    }
}
