using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Slave {
    /// <summary>
    /// Structure for transporting Modbus master specific information between
    /// the unmanaged C Library and the managed callback methods
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MasterInfo {
        /// <summary>
        /// Modbus protocol variants
        /// </summary>
        public enum ProtocolType {
            /// <summary>
            /// Modbus over RTU, binary protocol
            /// </summary>
            RTU,
            /// <summary>
            /// Modbus over ASCII, sent as ASCII char protocol
            /// </summary>
            ASCII,
            /// <summary>
            /// Modbus over TCP protocol
            /// </summary>
            TCP,
            /// <summary>
            /// Modbus over RTU, binary protocol over TCP connection
            /// </summary>
            RTU_OVER_TCP,
            /// <summary>
            /// Modbus over UDP protocol
            /// </summary>
            UDP
        };
        /// <summary>
        /// modbus protocol variant
        /// </summary>
        public ProtocolType protocol;
        
        /// <summary>
        /// Modbus slave address of the master
        /// </summary>
        public int slaveAddr;

        /// <summary>
        /// Connection string providing information about the Modbus connection, for
        /// example the IP address of the master or the serial port device file used
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string connection;

        /// <summary>
        /// Modbus transaction id used by this master's PDU.
        /// </summary>
        public short transactionId;
    };
}
