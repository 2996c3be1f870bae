using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// The MbusAsciiMasterProtocol implements the functionality of a Modbus client (master)
    /// communicating in Modbus ASCII protocol. 
    /// </summary>
    public class MbusAsciiMasterProtocol : MbusSerialClientBase
    {
        [DllImport("libmbusmaster")]
        private static extern IntPtr mbusMaster_createAsciiProtocol();

        /// <summary>
        /// Creates a Modbus ASCII master (client) instance.
        /// </summary>
        public MbusAsciiMasterProtocol()
        {
            // The handle must be set here, before any base-class method sends it to the native
            // library.
            mbusHdl = mbusMaster_createAsciiProtocol();

            // Construction throws rather than leaving an instance with a zero handle.
            if (mbusHdl.Equals(IntPtr.Zero))
            {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }
    } 
}
