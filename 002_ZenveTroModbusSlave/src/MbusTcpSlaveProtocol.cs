using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Slave {
    /// <summary>
    /// This class implements a <see cref="MbusTcpSlaveProtocol">Modbus TCP<see cref="MbusSlaveProtocol">
    /// protocol slave</see> service.
    /// </summary>
    public class MbusTcpSlaveProtocol: MbusIpServerBase {
    
        #region Attributes

        /// <summary>
        /// managed connect event handler
        /// </summary>
        public event ConnectHandler connectEvent;
    
        /// <summary>
        /// managed disconnect event handler
        /// </summary>
        public event System.EventHandler<IpEventArgs> disconnectEvent;
    
        // unmanaged connect event handler
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int ConnectEventDel([MarshalAs(UnmanagedType.LPStr)] string ipAddr);

        // unmanaged disconnect event handler
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void DisconnectEventDel([MarshalAs(UnmanagedType.LPStr)] string ipAddr);

        /// <summary>
        /// Held in fields so the garbage collector cannot reclaim the delegates while the native
        /// library still holds their function pointers; a local variable would leave the callbacks
        /// dangling after the constructor returns.
        /// </summary>
        internal ConnectEventDel connectEventVar;
        internal DisconnectEventDel disconnectEventVar;
        
        #endregion

        #region Event Declarations
        
        /// <summary>
        /// Delegate declaration for generating a connect event.
        /// </summary>
        public delegate bool ConnectHandler(object sender, IpEventArgs e);

        #endregion

        #region zenveTro library function calls
        
        /// <summary>
        /// Registers all three callbacks on the native handle at once; the poll delegate comes from
        /// the base class.
        /// </summary>
        [DllImport("libmbusslave")]
        internal static extern void mbusSlave_configureTcpNotifications(IntPtr mbusHdl
                                                                      , ConnectEventDel connectEvent
                                                                      , DisconnectEventDel disconnectEvent
                                                                      , PollEventDel pollEvent);

        /// <summary>
        /// Returns a handle to the native protocol object, or zero when creation fails.
        /// </summary>
        [DllImport("libmbusslave")]
        static extern IntPtr mbusSlave_createTcpProtocol();
        
        [DllImport("libmbusslave")]
        static extern int mbusSlave_setConnectionTimeOut(IntPtr mbusHdl, int timeOut);

        /// <summary>
        /// Per the summary below, a return of -1 signals an error rather than a timeout.
        /// </summary>
        [DllImport("libmbusslave")]        
        static extern int mbusSlave_getConnectionTimeOut(IntPtr mbusHdl);
            
        #endregion
    
        #region Callback event handlers
        /// <summary>
        /// callback method for forwarding connect events from the unmanaged
        /// zenveTro library
        /// </summary>
        /// <param name="ipAddr">IP address of the Modbus master</param>
        /// <returns>1 ... accept connection (default)</returns>
        ///          0 ... reject connection
        internal int connectEventHdlr([MarshalAs(UnmanagedType.LPStr)] string ipAddr) {
            // Without any subscriber, the connection is decided by the value returned at the
            // bottom of this method.
            if (connectEvent != null) {
                // A multicast event returns only the last handler's result, so earlier subscribers
                // cannot veto a connection.
                if (connectEvent(this, new IpEventArgs(ipAddr))) {
                    return 1;
                }
                else {
                    return 0;
                }                    
            }
            // Returned when no handler is attached; it is neither the 1 nor the 0 the handlers
            // return.
            return 10;
        }
    
        /// <summary>
        /// Callback method for forwarding disconnect events from the unmanaged
        /// zenveTro library to the managed world.
        /// </summary>
        /// <param name="ipAddr">indicates the IP address where the master came from</param>
        internal void disconnectEventHdlr([MarshalAs(UnmanagedType.LPStr)] string ipAddr) {
            // The disconnect is only reported; unlike connect, nothing is returned to the native
            // library.
            if (disconnectEvent != null) {
                disconnectEvent(this, new IpEventArgs(ipAddr));
            }
        }
    
        #endregion
    
        #region Public methods
        /// <summary>
        /// Constructor
        /// </summary>
        public MbusTcpSlaveProtocol() {
            // The handle must exist before the callbacks are configured, because configuring them
            // takes it as a parameter.
            mbusHdl = mbusSlave_createTcpProtocol();
            // A zero handle means the native object was not created; nothing else may run on it,
            // so construction stops here.
            if (mbusHdl.Equals(System.IntPtr.Zero)) {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
            // convert event delegates from managed to unmanaged variants
            connectEventVar = new ConnectEventDel(connectEventHdlr);
            // Each delegate is stored in a field before its pointer is handed to native code; see
            // the field declarations.
            disconnectEventVar = new DisconnectEventDel(disconnectEventHdlr);
            pollEventVar = new PollEventDel(pollEventHdlr);
            // Notifications are configured only after all three delegates are created, so a null
            // callback is never registered.
            mbusSlave_configureTcpNotifications(mbusHdl, connectEventVar, disconnectEventVar, pollEventVar);
        }
    
        /// <summary>
        /// Set the TCP connection timeout (default=zero).
        /// If set to zero, master timeout setting is valid (total timeout for all accesses). 
        /// If master timeout is not set either, the connection will never time out.
        /// If higher than zero, this timeout on top applies for each single modbus access.
        /// The connection will time out if one single modbus access takes longer than the specified
        /// timeout value.
        /// </summary>
        /// <param name="masterTimeOut">Single modbus TCP access timeout in [ms]</param>
        /// <returns>0 ... OK</returns>
        public int setConnectionTimeOut(int masterTimeOut) {
            // The value is in milliseconds and applies to each single access; zero leaves only the
            // master timeout in effect.
            return mbusSlave_setConnectionTimeOut(mbusHdl, masterTimeOut);
        }

        /// <summary>
        /// Get the TCP connection timeout in [ms]
        /// </summary>
        /// <returns>timeout in [ms] - &gt;=0 ... OK, -1 ... Error</returns>
        public int getConnectionTimeOut() {
            // The timeout is read back from the native object rather than cached on the managed
            // side.
            return mbusSlave_getConnectionTimeOut(mbusHdl);
        }
        #endregion
    }
}
