using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// Base class for implementing a Modbus over TCP/IP client (master).
    /// </summary>
    public abstract class MbusIpClientBase : MbusMasterFunctions
    {
        /// <summary>
        /// Specifies which host name the process is connected to.
        /// </summary>
        public string hostName
        {
            get { return fHostName; }
            set { fHostName = value; }
        }

        /// <summary>
        /// The host defaults to loopback when no host name has been given.
        /// </summary>
        private String fHostName = "127.0.0.1";

        /// <summary>
        /// Int16 limits the port to 32767, so higher port numbers cannot be expressed.
        /// </summary>
        public abstract Int16 port
        {
            get;
            set;
        }
        
        /// <summary>
        /// The host name is marshalled as an Ansi C string.
        /// </summary>
        [DllImport("libmbusmaster", CharSet = CharSet.Ansi)]
        private static extern int mbusMaster_openIpProtocol(IntPtr mbusHdl, String hostName);

        /// <summary>
        /// Opens a Modbus over IP connection to the slave/server device. Parameters (IP Host Name) must 
        /// be set via the corresponding properties of MbusIpClientBase instance before. Use this method 
        /// if you have instantiated MbusIpClientBase derived objects.
        /// </summary>
        /// <returns>0 = opens connection successfully, <0 = internal error</returns>
        public int openProtocol()
        {
            // The port must be set before opening, because only the host name is passed here.
            return mbusMaster_openIpProtocol(mbusHdl, fHostName);
        }

        /// <summary>
        /// Opens a Modbus over IP connection to the slave/server device.         
        /// The given host name is stored in the hostName property.
        /// </summary>
        /// <param name="hostName">IP address or host name</param>
        /// <returns>0 = opens connection successfully, <0 = internal error</returns>
        public int openProtocol(String hostName)
        {
            // The host name is stored even when the connection attempt fails.
            fHostName = hostName;
            return mbusMaster_openIpProtocol(mbusHdl, fHostName);
        }

        [DllImport("libmbusmaster")]
        private static extern int mbusMaster_setPort(IntPtr mbusHdl, Int16 portNo);

        /// <summary>
        /// Defines the modbus TCP port. By default the port is one of the reverved
        /// modbus ports (typically 502, 2211 or 2501).
        /// </summary>
        /// <param name="portNo">port number</param>
        /// <returns>0 = set port successfully, <0 = internal error</returns>
        public virtual int setPort(Int16 portNo)
        {
            // The return code is passed back unchanged.
            return mbusMaster_setPort(mbusHdl, portNo);
        }

        [DllImport("libmbusmaster")]
        private static extern Int16 mbusMaster_getPort(IntPtr mbusHdl);

        /// <summary>
        /// Returns the currently used modbus TCP port. By default the port is one of the reverved
        /// modbus ports (typically 502, 2211 or 2501).
        /// </summary>                
        /// <returns>modbus port</returns>
        public Int16 getPort()
        {
            // Int16 matches the native return type, so ports above 32767 would appear negative.
            return mbusMaster_getPort(mbusHdl);
        }

        [DllImport("libmbusmaster")]
        private static extern int mbusMaster_setClosingTimeout(IntPtr mbusHdl, int msTime);
        
        /// <summary>
        /// Set closing timeout after which the connection is closed.
        /// </summary>
        /// <param name="msTime">timeout in [ms]</param>
        public int setClosingTimeout(int msTime)
        {
            // The unit is milliseconds, as documented above.
            return mbusMaster_setClosingTimeout(mbusHdl, msTime);
        }       
    }
}
