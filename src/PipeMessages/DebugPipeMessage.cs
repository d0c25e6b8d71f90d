namespace I_Base32.PipeMessages
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Type 7: a text in UTF-8, appended with a time stamp to <see cref="DebugFile"/>.
    /// </summary>
    public class DebugPipeMessage : PipeMessage
    {
        /// <summary>
        /// The one debug file, beside the service's executable.
        /// </summary>
        public static readonly string DebugFile = Path.Combine(
            Path.GetDirectoryName(typeof(DebugPipeMessage).Assembly.Location),
            "IEDNetDebug.log");

        private static readonly object FileLock = new object();

        public DebugPipeMessage(byte[] buffer)
            : base(buffer, 0)
        {
            this.Text = Encoding.UTF8.GetString(buffer, HeaderSize, buffer.Length - HeaderSize);
        }

        public string Text { get; }

        protected override byte Type => 7;

        public void FlushToFile()
        {
            lock (FileLock)
            {
                File.AppendAllText(DebugFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {this.Text}{Environment.NewLine}");
            }
        }

        protected override byte[] BuildPayload()
        {
            return Encoding.UTF8.GetBytes(this.Text);
        }
    }
}
