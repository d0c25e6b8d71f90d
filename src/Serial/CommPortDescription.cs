/*
 * Holds the settings needed to open a serial port and turns the port number into a COM device
 * name, so port number 5 gives COM5. Every value is stored as given, without checks.
 */
namespace I_Base32.Serial
{
    using System.IO.Ports;

    /// <summary>
    /// The port COM&lt;number&gt; and its line settings.
    /// </summary>
    public class CommPortDescription
    {
        public CommPortDescription(int portNumber, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake)
        {
            this.PortName = "COM" + portNumber;
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.DataBits = dataBits;
            this.StopBits = stopBits;
            this.Handshake = handshake;
        }

        public string PortName { get; }

        public int BaudRate { get; }

        public Parity Parity { get; }

        public int DataBits { get; }

        public StopBits StopBits { get; }

        public Handshake Handshake { get; }
    }
}
