using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusAsciiOverTcpMasterProtocol implements the functionality of
    /// a Modbus client/master communicating in Modbus Ascii protocol stack over TCP. 
    /// </summary>
    public class MbusAsciiOverTcpMasterProtocol : MbusIpClientBase
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createAsciiOverTcpProtocol();

        /// <summary>
        /// Creates a Modbus Ascii over TCP master (client) instance.
        /// </summary>
        public MbusAsciiOverTcpMasterProtocol()
        {
            // No port is set here, so the native library's default port applies.
            mbusHdl = mbusMaster_createAsciiOverTcpProtocol();

            if (mbusHdl.Equals(IntPtr.Zero))
            {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }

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
    }
}
