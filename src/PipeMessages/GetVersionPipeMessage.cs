namespace I_Base32.PipeMessages
{
    using System;
    using System.Linq;

    /// <summary>
    /// Type 2: the request may be empty; the reply carries the service's assembly version as major,
    /// minor, build and revision, 2 bytes each.
    /// </summary>
    public class GetVersionPipeMessage : PipeMessage
    {
        public GetVersionPipeMessage(byte[] buffer)
            : base(buffer, 0)
        {
        }

        protected override byte Type => 2;

        protected override byte[] BuildPayload()
        {
            var version = typeof(GetVersionPipeMessage).Assembly.GetName().Version;
            return new[] { version.Major, version.Minor, version.Build, version.Revision }
                .SelectMany(v => BitConverter.GetBytes((ushort)v))
                .ToArray();
        }
    }
}
