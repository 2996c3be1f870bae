using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusUdpMasterProtocol implements the functionality of a Modbus over UDP client (master).
    /// </summary>
    public class MbusUdpMasterProtocol : MbusIpClientBase
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createUdpProtocol();

        /// <summary>
        /// Encapsulate MbusIpClientBase.port property to be Obsolete.
        /// </summary>
        public override Int16 port
        {  
            get
            {
                return getPort();
            }
            set
            {
                setPort(value);
            }
        }

        /// <summary>
        /// Creates a Modbus UDP master (client) instance.
        /// </summary>
        public MbusUdpMasterProtocol()
        {
            // No port is set here, so the native library's default port applies.
            mbusHdl = mbusMaster_createUdpProtocol();

            if (mbusHdl.Equals(IntPtr.Zero))
            {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }

        /// <summary>
        /// Encapsulate MbusIpClientBase.port property. Defines the modbus TCP port. 
        /// By default the port is one of the reverved
        /// modbus ports (typically 502, 2211 or 2501).
        /// </summary>
        /// <param name="portNo">port number</param>
        /// <returns>0 = set port successfully, <0 = internal error</returns>
        public override int setPort(Int16 portNo)
        {
            // This override adds no behavior and only forwards to the base method.
            return base.setPort(portNo);
        }

        [DllImport("libmbusmaster", CharSet = CharSet.Ansi)]
        private static extern int mbusMaster_adamSendReceiveAsciiCmd(IntPtr mbusHdl, String command, byte[] responseSz);

        /// <summary>
        /// This methods sends a Ascii command string to an Ethernet I/O module /  ADAM-6200. Returns a string
        /// with response or the command code with bit 12 set in case of an error code.
        /// </summary>
        /// <param name="command">Ascii command string with termination char CR</param>
        /// <param name="response">response string</param>
        /// <returns>0 on success, <0 on failure</returns>
        public int adamSendReceiveAsciiCmd(String command, out String response)
        {
            int retVal;
            // The native side writes into this buffer, so a reply must fit in 256 bytes,
            // terminating null included.
            byte[] responseSz = new byte[256];

            retVal = mbusMaster_adamSendReceiveAsciiCmd(mbusHdl, command, responseSz);
            if (retVal == 0)
            {
                // Trailing nulls are trimmed from the decoded string, and a failed call yields an
                // empty string.
                response = Encoding.ASCII.GetString(responseSz, 0, responseSz.Length).TrimEnd('\0');
            }
            else
            {
                response = "";
            }
            return retVal;
        }
    }
}
