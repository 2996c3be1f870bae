using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusElamMasterProtocol implements the functionality of a Modbus client/master
    /// using the ELAM extension of Modbus RTU protocol. Inherits the functionality of MbusRtuMasterProtocol.
    /// </summary>
    public class MbusElamMasterProtocol : MbusRtuMasterProtocol
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createElamProtocol();
   
        /// <summary>
        /// Creates a Modbus ELAM master (client) instance.
        /// </summary>
        public MbusElamMasterProtocol()
        {
		    // The base RTU constructor has already created a native RTU object, and this
		    // assignment replaces its handle with the ELAM one.
		    mbusHdl = mbusMaster_createElamProtocol();
            
            // Only the ELAM handle is checked, since the RTU one was checked in the base
            // constructor.
            if(mbusHdl.Equals(IntPtr.Zero))
            {	
			    throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }
    }
}
