using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusRtuMasterProtocol implements the functionality of a Modbus client (master),
    /// using Modbus RTU protocol. Inherits the functionality of the abstract class MbusSerialClientBase.
    /// </summary>
    public class MbusRtuMasterProtocol : MbusSerialClientBase
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createRtuProtocol();
    
        /// <summary>
        /// Creates a Modbus RTU master (client) instance.
        /// </summary>
        public MbusRtuMasterProtocol()
        {	
		    // The native handle is kept in mbusHdl and every later call in the base classes passes
		    // it to the native library.
		    mbusHdl = mbusMaster_createRtuProtocol();
            
            // A zero handle means native creation failed, so the object never exists without a
            // handle.
            if(mbusHdl.Equals(IntPtr.Zero))
            {	
			    throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }
    }
}
