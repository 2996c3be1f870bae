using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusElamOverTcpMasterProtocol implements the functionality of a Modbus client/master
    /// using the ELAM protocol over TCP. Inherits the functionality of MbusIpClientBase.
    /// </summary>
    public class MbusElamOverTcpMasterProtocol : MbusIpClientBase
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createElamOverTcpProtocol();
   
        /// <summary>
        /// Creates a Modbus ELAM over TCP master (client) instance.
        /// </summary>
        public MbusElamOverTcpMasterProtocol()
        {
		    // The native object must exist before setPort is called, since setPort passes the
		    // handle to the library.
		    mbusHdl = mbusMaster_createElamOverTcpProtocol();
            // The port is set to 1100 before the zero check, so setPort receives the handle even
            // when creation has failed.
            setPort(1100);

            if(mbusHdl.Equals(IntPtr.Zero))
            {	
			    throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }
        
        /// <summary>
        /// Encapsulate MbusIpClientBase.port property to be Obsolete.
        /// </summary>
        public override Int16 port
        {  
            // The port lives inside the native object, so the property always reflects the
            // library's current value.
            get
            {
                return getPort();
            }
            set
            {
                setPort(value);
            }
        }
    }
}
