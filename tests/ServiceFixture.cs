/*
 * Shared test plumbing for one running service and its named pipes. ServiceFixture points Mono's
 * event log at a fresh temp folder, starts one SvcMain in debug mode and waits for its event 4,
 * and tests count logged events by reading the files in that folder. Set swaps a setting and
 * restores it on dispose, and Message builds a framed pipe message. LegacyClient connects three
 * pipes and registers, and PlusClient uses one duplex pipe. Both hand their incoming pipes to
 * MessageReader, whose background task queues each whole message for tests to take with a timeout.
 */
namespace I_Base32.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using I_Base32.PipeMessages;
    using I_Base32.Properties;
    using Xunit;

    /// <summary>
    /// One service for the whole run, started as console mode starts it; its trace events are
    /// written as files under <see cref="EventLogFolder"/>.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per run keeps event files from earlier runs out of the counts.
        /// </summary>
        public static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "iednet-events-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            // This is set before SvcMain is created, so Mono's event log writes the service's
            // entries as files under this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            this.Service = new SvcMain();
            // StartDebug starts the service as console mode does. The constructor then waits up to
            // five seconds for event 4 but does not check whether it came.
            this.Service.StartDebug();
            // Event 4: the port combo's sockets are open.
            WaitFor(() => EventCount(4) > 0);
        }

        public SvcMain Service { get; }

        /// <summary>
        /// Counts the log files under the IED subfolder whose text begins with the InstanceID line
        /// for id and contains text. The empty default matches any entry, and a missing folder
        /// counts as 0. Tests compare counts taken before and after an action, since earlier tests
        /// in the run leave entries too.
        /// </summary>
        public static int EventCount(int id, string text = "")
        {
            var folder = Path.Combine(EventLogFolder, "IED");
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.log").Select(File.ReadAllText).Count(e => e.StartsWith($"InstanceID: {id}\n") && e.Contains(text))
                : 0;
        }

        /// <summary>
        /// Sets a setting for the time of a test.
        /// </summary>
        public static IDisposable Set(string name, object value)
        {
            // The old value is captured before the change. Nested using blocks dispose in reverse
            // order, so several Set calls on one name still end at the first value.
            var old = Settings.Default[name];
            Settings.Default[name] = value;
            return new Restorer(() => Settings.Default[name] = old);
        }

        public static byte[] Message(int type, params byte[] payload)
        {
            // Leaves room for the header, copies the payload after it, then has BuildHeader fill
            // in the header for the type. For example, Message(10, 1) is HeaderSize + 1 bytes,
            // with the comm id 1 last.
            var message = new byte[PipeMessage.HeaderSize + payload.Length];
            payload.CopyTo(message, PipeMessage.HeaderSize);
            PipeMessage.BuildHeader(type, false, ref message);
            return message;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Returns false when the condition is still false after 5000 ms, so callers assert on
            // the result wherever the wait matters.
            return SpinWait.SpinUntil(condition, 5000);
        }

        public void Dispose()
        {
            this.Service.StopDebug();
        }

        private sealed class Restorer : IDisposable
        {
            private readonly Action _restore;

            public Restorer(Action restore)
            {
                this._restore = restore;
            }

            public void Dispose()
            {
                this._restore();
            }
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for all classes marked [Collection("service")] and runs
    /// those classes one after another. They therefore share one service and do not race on
    /// settings or ports.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// Reads whole messages off a pipe as they come.
    /// </summary>
    public sealed class MessageReader
    {
        private readonly BlockingCollection<byte[]> _messages = new BlockingCollection<byte[]>();

        public MessageReader(Stream stream)
        {
            // LongRunning gives the blocking read loop its own thread rather than holding a pool
            // thread for the life of the pipe.
            Task.Factory.StartNew(() => this.Read(stream), TaskCreationOptions.LongRunning);
        }

        public bool Closed => this._messages.IsAddingCompleted;

        /// <summary>
        /// The next message, or null when none came in time.
        /// </summary>
        public byte[] NextRaw(int timeoutMs = 3000)
        {
            // TryTake leaves message null on timeout. It also returns at once when adding is
            // complete and the queue is empty, so a closed pipe yields null without waiting.
            this._messages.TryTake(out var message, timeoutMs);
            return message;
        }

        public T Next<T>(int timeoutMs = 3000)
            where T : PipeMessage
        {
            var message = this.NextRaw(timeoutMs);
            Assert.NotNull(message);
            // Assert.IsType requires exactly T, not a subtype, and fails the test otherwise.
            return Assert.IsType<T>(PipeMessage.InstantiatePipeMessage(message));
        }

        private void Read(Stream stream)
        {
            try
            {
                var buffer = new byte[PipeMessage.MaxMessageSize];
                int length;
                // The loop ends when ReadMessage returns 0. An IO or disposed error from the
                // closed pipe also ends it and is swallowed.
                while ((length = PipeMessage.ReadMessage(stream, buffer)) > 0)
                {
                    // The buffer is reused for every read, so each message is copied out at its
                    // own length before it is queued.
                    this._messages.Add(buffer.Take(length).ToArray());
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            // Reached after either way out of the loop, so Closed turns true and any taker blocked
            // in NextRaw returns.
            this._messages.CompleteAdding();
        }
    }

    /// <summary>
    /// A client of the legacy protocol: it connects the down, up and data pipes in that order.
    /// </summary>
    public sealed class LegacyClient : IDisposable
    {
        /// <summary>
        /// Field initializers run in textual order, so the down pipe connects before up and data.
        /// </summary>
        private readonly NamedPipeClientStream _down = Connect(SvcMain.InPipeName, PipeDirection.Out);

        private readonly NamedPipeClientStream _up = Connect(SvcMain.OutPipeName, PipeDirection.In);

        private readonly NamedPipeClientStream _data = Connect(SvcMain.DataPipeName, PipeDirection.In);

        public LegacyClient()
        {
            // Both readers start before Register, so the registration reply on the up pipe is
            // already being read.
            this.Up = new MessageReader(this._up);
            this.Data = new MessageReader(this._data);
            // The reply also shows that the service has taken this client in.
            this.ListenerId = this.Register();
        }

        public int ListenerId { get; }

        public MessageReader Up { get; }

        public MessageReader Data { get; }

        public static NamedPipeClientStream Connect(string name, PipeDirection direction)
        {
            var pipe = new NamedPipeClientStream(".", name, direction);
            // Waits up to five seconds for the server end and throws a TimeoutException if it does
            // not appear.
            pipe.Connect(5000);
            return pipe;
        }

        public void Send(byte[] message)
        {
            this._down.Write(message, 0, message.Length);
            this._down.Flush();
        }

        public int Register()
        {
            // Message type 1 with payload 1,0,0,0,0 asks to register. The reply must be a
            // RegisterClientPipeMessage with Register set, and its RegistrationID becomes
            // ListenerId.
            this.Send(ServiceFixture.Message(1, 1, 0, 0, 0, 0));
            var reply = this.Up.Next<RegisterClientPipeMessage>();
            Assert.True(reply.Register);
            return reply.RegistrationID;
        }

        public void Dispose()
        {
            this._down.Dispose();
            this._up.Dispose();
            this._data.Dispose();
        }
    }

    /// <summary>
    /// A client of the plus pipe; its first message is its registration.
    /// </summary>
    public sealed class PlusClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe = LegacyClient.Connect(SvcMain.PlusPipeName, PipeDirection.InOut);

        public PlusClient()
        {
            this.Reader = new MessageReader(this._pipe);
            // The service speaks first on the plus pipe. The constructor blocks up to three
            // seconds for that registration and fails the test if any other message comes.
            this.Registration = this.Reader.Next<RegisterClientPipeMessage>();
        }

        public RegisterClientPipeMessage Registration { get; }

        public MessageReader Reader { get; }

        public void Send(byte[] message)
        {
            this._pipe.Write(message, 0, message.Length);
            this._pipe.Flush();
        }

        public void Dispose()
        {
            this._pipe.Dispose();
        }
    }
}
