using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Slave {
    /// <summary>
    /// This class implements a <see cref="MbusUdpSlaveProtocol">Modbus UDP<see cref="MbusSlaveProtocol">
    /// protocol slave</see> service.
    /// </summary>
    public class MbusUdpSlaveProtocol: MbusIpServerBase {
    
        #region zenveTro library function calls
        /// <summary>
        /// UDP has no connections, so only the poll callback is registered; there are no connect or
        /// disconnect events.
        /// </summary>
        [DllImport("libmbusslave")]
        static extern void mbusSlave_configureUdpNotifications(IntPtr mbusHdl, PollEventDel pollEvent);

        [DllImport("libmbusslave")]
        static extern IntPtr mbusSlave_createUdpProtocol();
            
        #endregion
    
        #region Public methods
        /// <summary>
        /// Constructor
        /// </summary>
        public MbusUdpSlaveProtocol() {
            // A zero return means the native UDP object was not created.
            mbusHdl = mbusSlave_createUdpProtocol();
            if (mbusHdl.Equals(System.IntPtr.Zero)) {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
            // convert event delegates from managed to unmanaged variants
            pollEventVar = new PollEventDel(pollEventHdlr);
            // The poll delegate stays referenced through the pollEventVar field for as long as
            // native code may call it.
            mbusSlave_configureUdpNotifications(mbusHdl, pollEventVar);
        }
        #endregion
    }
}
