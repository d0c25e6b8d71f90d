/*
 * Event payload pairing a byte array with an integer CommId; both are set once in the constructor.
 */
using System;

namespace I_Base32.Serial
{
    public class CommDataEventArgs : EventArgs
    {
        public CommDataEventArgs(int commId, byte[] data)
        {
            CommId = commId;
            Data = data;
        }

        public int CommId { get; }

        public byte[] Data { get; }
    }
}
