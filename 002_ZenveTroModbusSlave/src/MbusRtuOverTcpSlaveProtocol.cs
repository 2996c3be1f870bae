using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Slave {

    /// <summary>
    /// This class implements a <see cref="MbusRtuOverTcpSlaveProtocol">Modbus RTU over TCP<see cref="MbusSlaveProtocol">
    /// protocol slave</see> service.
    /// </summary>
    public class MbusRtuOverTcpSlaveProtocol: MbusTcpSlaveProtocol {
    
        #region zenveTro library function calls
        /// <summary>
        /// function for creating an unmanaged modbus RTU over TCP protocol instance
        /// </summary>
        /// <returns>handle  to unmanaged protocol object. 0=error</returns>
        [DllImport("libmbusslave")]
        static extern IntPtr mbusSlave_createRtuOverTcpProtocol();
        #endregion
    
        /// <summary>
        /// Constructor
        /// </summary>
        public MbusRtuOverTcpSlaveProtocol() {
            // The base constructor has already created a TCP handle and registered callbacks on
            // it; that handle is destroyed and replaced here by the RTU-over-TCP one.
            mbusSlave_destroyProtocol(mbusHdl);
            mbusHdl = mbusSlave_createRtuOverTcpProtocol();
            // A zero handle means the RTU-over-TCP object was not created, so construction must
            // stop before callbacks are configured.
            if (mbusHdl.Equals(System.IntPtr.Zero)) {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
            // convert event delegates from managed to unmanaged variants
            connectEventVar = new ConnectEventDel(connectEventHdlr);
            disconnectEventVar = new DisconnectEventDel(disconnectEventHdlr);
            pollEventVar = new PollEventDel(pollEventHdlr);
            // Callbacks are registered again because the earlier registration belongs to the
            // replaced handle.
            mbusSlave_configureTcpNotifications(mbusHdl, connectEventVar, disconnectEventVar, pollEventVar);
        }
    }
}
