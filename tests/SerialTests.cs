/*
 * Drives the service's serial path end to end. A socat pseudo-terminal pair stands in for the
 * device, and a LegacyClient sends open, write and close messages down its pipe. Each test then
 * checks what reaches the pty peer and what comes back on the client's data pipe. Both tests share
 * the one service of the "service" collection, so their setting changes are undone when they are
 * disposed.
 */
namespace I_Base32.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;

    using I_Base32.PipeMessages;
    using Xunit;

    /// <summary>
    /// socat's pseudo-terminal pair plays the device: the service opens the link COM&lt;n&gt; in the
    /// working directory, and the test holds the peer end.
    /// </summary>
    [Collection("service")]
    public class SerialTests
    {
        [Fact]
        public void CommPort_OpensWritesReceivesAndCloses()
        {
            using (var device = new PtyPair(47))
            using (var client = new LegacyClient())
            {
                // Open returns the comm id from the reply. The 1 returned here is also the first
                // payload byte of the later write (type 11) and close (type 10) messages.
                Assert.Equal(1, Open(client, 47));

                client.Send(ServiceFixture.Message(11, 1, (byte)'h', (byte)'i'));
                // With default settings the written bytes arrive followed by a carriage return and
                // a line feed, so four bytes are read for the two sent.
                Assert.Equal("hi\r\n", device.Read(4));

                device.Peer.Write("ok");
                var payload = client.Data.Next<CommPayloadPipeMessage>();
                Assert.True(payload.Incoming);
                Assert.Equal(1, payload.CommId);
                Assert.Equal("ok", Encoding.ASCII.GetString(payload.Data));

                client.Send(ServiceFixture.Message(10, 1));
                // The pause lets the close take effect before the peer writes. The absence of data
                // within one second then shows that the port was closed, not just slow.
                Thread.Sleep(500);
                device.Peer.Write("zz");
                Assert.Null(client.Data.NextRaw(1000));
            }
        }

        [Fact]
        public void UnopenablePortGetsCommId0_AndAppendSettingsApply()
        {
            using (var device = new PtyPair(48))
            using (var client = new LegacyClient())
            using (ServiceFixture.Set("AppendSend", false))
            using (ServiceFixture.Set("AppendReceive", true))
            using (ServiceFixture.Set("CommAppendOD", false))
            {
                // Port 49 has no link in the working directory, so the open fails and the reply
                // carries comm id 0.
                Assert.Equal(0, Open(client, 49));
                Assert.Equal(1, Open(client, 48));

                client.Send(ServiceFixture.Message(11, 1, (byte)'x'));
                Assert.Equal("x", device.Read(1));
                // With AppendSend and CommAppendOD off, nothing should follow 'x'. The wait gives
                // stray bytes time to arrive before the peer's input count is checked.
                Thread.Sleep(300);
                Assert.Equal(0, device.Peer.BytesToRead);

                device.Peer.Write("y");
                // AppendReceive adds one line feed to incoming data, so "y" reaches the client as
                // "y\n".
                Assert.Equal("y\n", Encoding.ASCII.GetString(client.Data.Next<CommPayloadPipeMessage>().Data));
            }
        }

        /// <summary>
        /// Sends the open message (type 9) for the given port number and waits up to three seconds
        /// for the reply on the up pipe. The baud bytes 0x80 0x25, read low byte first, give 0x2580
        /// = 9600.
        /// </summary>
        private static byte Open(LegacyClient client, byte port)
        {
            // 9600 baud (80 25 00 00), no parity, 8 data bits, one stop bit, no handshake, comm id 0
            client.Send(ServiceFixture.Message(9, port, 0x80, 0x25, 0, 0, 0, 8, 1, 0, 0));
            return client.Up.Next<OpenCommPortPipeMessage>().CommId;
        }

        private sealed class PtyPair : IDisposable
        {
            private readonly Process _socat;

            private readonly string _link;

            public PtyPair(int number)
            {
                this._link = Path.Combine(Environment.CurrentDirectory, "COM" + number);
                // Links left from an earlier run are deleted first, so the wait below only
                // succeeds once this socat has made both links. The wait gives up after five
                // seconds and fails the test.
                this.DeleteLinks();
                var link = this._link;
                this._socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}.peer") { UseShellExecute = false });
                Assert.True(ServiceFixture.WaitFor(() => File.Exists(link) && File.Exists(link + ".peer")));
                // ReadTimeout makes Read throw after three seconds instead of blocking when the
                // service sends too few bytes.
                this.Peer = new SerialPort(link + ".peer") { ReadTimeout = 3000 };
                this.Peer.Open();
            }

            public SerialPort Peer { get; }

            public string Read(int count)
            {
                var buffer = new byte[count];
                // SerialPort.Read may return fewer bytes than asked, so it is called again until
                // count bytes have been collected.
                for (var read = 0; read < count;)
                {
                    read += this.Peer.Read(buffer, read, count - read);
                }

                return Encoding.ASCII.GetString(buffer);
            }

            /// <summary>
            /// Closes the peer before killing socat, then deletes the links so the next PtyPair
            /// with this number starts clean.
            /// </summary>
            public void Dispose()
            {
                this.Peer.Close();
                this._socat.Kill();
                this._socat.WaitForExit();
                this.DeleteLinks();
            }

            private void DeleteLinks()
            {
                File.Delete(this._link);
                File.Delete(this._link + ".peer");
            }
        }
    }
}
