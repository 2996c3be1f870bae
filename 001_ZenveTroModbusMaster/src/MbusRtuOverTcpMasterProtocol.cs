using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusRtuOverTcpMasterProtocol implements the functionality of
    /// a Modbus client/master communicating in Modbus RTU protocol over TCP. 
    /// </summary>
    public class MbusRtuOverTcpMasterProtocol : MbusIpClientBase
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createRtuOverTcpProtocol();

        /// <summary>
        /// Creates a Modbus RTU over TCP master (client) instance.
        /// </summary>
        public MbusRtuOverTcpMasterProtocol()
        {
            // Unlike the plain TCP client, this variant sets its own default port of 1100.
            mbusHdl = mbusMaster_createRtuOverTcpProtocol();
            // The port is set before the zero-handle check below.
            setPort(1100);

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
