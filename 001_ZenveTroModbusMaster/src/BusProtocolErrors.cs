using System;
using System.Runtime.InteropServices;
using ZenveTro.Modbus.Master;

namespace ZenveTro.Modbus.Master
{
	/// <summary>
	/// Codes are grouped in ranges: 1 to 6 for argument and state errors, 64 and up for
	/// input/output, 128 and up for bus protocol, 160 and up for exception replies from devices.
	/// Each range opens with a class value, so a code's group can be told by which class value it
	/// lies at or above.
	/// </summary>
	public class BusProtocolErrors
	{
		///<summary>
		///MBUSMASTER_SUCCESS value'd be  0
		///</summary>
		public const int FTALK_SUCCESS = 0;
	
		/*
		 * base bus dependent error codes
		 */
		/// <summary>
		/// MBUSMASTER_ILLEGAL_ARGUMENT_ERROR value'd be  1
		/// </summary>
		public const int FTALK_ILLEGAL_ARGUMENT_ERROR = 1; 
		/// <summary>
		/// MBUSMASTER_ILLEGAL_STATE_ERROR value'd be  2
		/// </summary>
		public const int FTALK_ILLEGAL_STATE_ERROR = 2;
		/// <summary>
		/// MBUSMASTER_EVALUATION_EXPIRED value'd be  3
		/// </summary>
		public const int FTALK_EVALUATION_EXPIRED = 3;
		/// <summary>
		/// MBUSMASTER_NO_DATA_TABLE_ERROR value'd be  4
		/// </summary>
		public const int FTALK_NO_DATA_TABLE_ERROR = 4;
		/// <summary>
		/// MBUSMASTER_ILLEGAL_SLAVE_ADDRESS value'd be  5
		/// </summary>
		public const int FTALK_ILLEGAL_SLAVE_ADDRESS = 5;
		/// <summary>
		/// MBUSMASTER_INSUFFICIENT_BUFFER value'd be  6
		/// </summary>
		public const int FTALK_INSUFFICIENT_BUFFER = 6; 

		/*
		 * Bus dependent Input/Output errors
		 */
		/// <summary>
		/// MBUSMASTER_IO_ERROR_CLASS value'd be  64
		/// </summary>
		public const int FTALK_IO_ERROR_CLASS = 64;
		/// <summary>
		/// MBUSMASTER_IO_ERROR value'd be  65
		/// </summary>
		public const int FTALK_IO_ERROR = 65;
		/// <summary>
		/// MBUSMASTER_OPEN_ERR value'd be  66
		/// </summary>
		public const int FTALK_OPEN_ERR = 66;
		/// <summary>
		/// MBUSMASTER_PORT_ALREADY_OPEN value'd be  67
		/// </summary>
		public const int FTALK_PORT_ALREADY_OPEN = 67;
		/// <summary>
		/// MBUSMASTER_TCPIP_CONNECT_ERR value'd be  68
		/// </summary>
		public const int FTALK_TCPIP_CONNECT_ERR = 68;
		/// <summary>
		/// MBUSMASTER_CONNECTION_WAS_CLOSED value'd be  69
		/// </summary>
		public const int FTALK_CONNECTION_WAS_CLOSED = 69;
		/// <summary>
		/// MBUSMASTER_SOCKET_LIB_ERROR value'd be  70
		/// </summary>
		public const int FTALK_SOCKET_LIB_ERROR = 70;
		/// <summary>
		/// MBUSMASTER_PORT_ALREADY_BOUND value'd be  71
		/// </summary>
		public const int FTALK_PORT_ALREADY_BOUND = 71;
		/// <summary>
		/// MBUSMASTER_LISTEN_FAILED value'd be  72
		/// </summary>
		public const int FTALK_LISTEN_FAILED = 72;
		/// <summary>
		/// MBUSMASTER_FILEDES_EXCEEDED value'd be  73
		/// </summary>
		public const int FTALK_FILEDES_EXCEEDED = 73;
		/// <summary>
		/// MBUSMASTER_PORT_NO_ACCESS value'd be  74
		/// </summary>
		public const int FTALK_PORT_NO_ACCESS = 74;
		/// <summary>
		/// MBUSMASTER_PORT_NOT_AVAIL value'd be  75
		/// </summary>
		public const int FTALK_PORT_NOT_AVAIL = 75;
		/// <summary>
		/// Serial port is already locked by another application.
		/// MBUSMASTER_LINE_BUSY_ERROR value'd be 76
		/// </summary>
		public const int FTALK_LINE_BUSY_ERROR = 76;
		/*
		 * Bus protocol errors
		 */
		/// <summary>
		/// MBUSMASTER_BUS_PROTOCOL_ERROR_CLASS value'd be  128
		/// </summary>
		public const int FTALK_BUS_PROTOCOL_ERROR_CLASS = 128;
		/// <summary>
		/// MBUSMASTER_CHECKSUM_ERROR value'd be  129
		/// </summary>
		public const int FTALK_CHECKSUM_ERROR = 129;
		/// <summary>
		/// MBUSMASTER_INVALID_FRAME_ERROR value'd be  130
		/// </summary>
		public const int FTALK_INVALID_FRAME_ERROR = 130;
		/// <summary>
		/// MBUSMASTER_INVALID_REPLY_ERROR value'd be  131
		/// </summary>
		public const int FTALK_INVALID_REPLY_ERROR = 131;
		/// <summary>
		/// MBUSMASTER_REPLY_TIMEOUT_ERROR value'd be  132
		/// </summary>
		public const int FTALK_REPLY_TIMEOUT_ERROR = 132;
		/// <summary>
		/// MBUSMASTER_SEND_TIMEOUT_ERROR value'd be  133
		/// </summary>
		public const int FTALK_SEND_TIMEOUT_ERROR = 133;
		/// <summary>
		/// MBUSMASTER_INVALID_MBAP_ID value'd be  134
		/// </summary>
		public const int FTALK_INVALID_MBAP_ID = 134;
		/// <summary>
		/// MBUSMASTER_LINE_ERROR value'd be  135
		/// </summary>
		public const int FTALK_LINE_ERROR = 135;
        /// <summary>
        /// MBUSMASTER_OVERRUN_ERROR value'd be  136
        /// </summary>
        public const int FTALK_OVERRUN_ERROR = 136;

		/*
		 * MODBUS protocol exception responses
		 */
		/// <summary>
		/// MBUSMASTER_MBUS_EXCEPTION_RESPONSE value'd be  160
		/// </summary>
		public const int FTALK_MBUS_EXCEPTION_RESPONSE = 160;
		/// <summary>
		/// MBUSMASTER_MBUS_ILLEGAL_FUNCTION_RESPONSE value'd be  161
		/// </summary>
		public const int FTALK_MBUS_ILLEGAL_FUNCTION_RESPONSE = 161;
		/// <summary>
		/// MBUSMASTER_MBUS_ILLEGAL_ADDRESS_RESPONSE value'd be  162
		/// </summary>
		public const int FTALK_MBUS_ILLEGAL_ADDRESS_RESPONSE = 162;
		/// <summary>
		/// MBUSMASTER_MBUS_ILLEGAL_VALUE_RESPONSE value'd be  163
		/// </summary>
		public const int FTALK_MBUS_ILLEGAL_VALUE_RESPONSE = 163;
		/// <summary>
		/// MBUSMASTER_MBUS_SLAVE_FAILURE_RESPONSE value'd be  164
		/// </summary>
		public const int FTALK_MBUS_SLAVE_FAILURE_RESPONSE = 164;
		/// <summary>
		/// MBUSMASTER_GW_PATH_UNAVAIL_RESPONSE value'd be 170
		/// </summary>
		public const int FTALK_MBUS_GW_PATH_UNAVAIL_RESPONSE = 170;
		/// <summary>
		/// MBUSMASTER_GW_TARGET_FAIL_RESPONSE value'd be 171
		/// </summary>
		public const int FTALK_MBUS_GW_TARGET_FAIL_RESPONSE = 171;

        /// <summary>
        /// The native library is resolved by name on first call; the static constructor below must
        /// run first so the bitness-specific copy is already loaded and picked up instead.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(DllImport.DLL_NAME, EntryPoint = "mbusMaster_getErrorText")] 
        static extern IntPtr mbusMaster_getErrorText(int errCode);
        /// <summary>
        /// Runs once before any member of this class is used, including the extern call, so the
        /// driver matching the process bitness is in memory before the first lookup.
        /// </summary>
        static BusProtocolErrors()
        {
            ZenveTro.Modbus.Master.DllImport.loadDll();
        }
        /// <summary>
        /// Private so the class is only used through its constants and static method.
        /// </summary>
        private BusProtocolErrors()
        {
        }

        

        /// <summary>
        /// Get the description of a bus/protocol errorCode code.
        /// This method invokes the native function:
        /// mbusMaster_getErrorText(int errCode)
        /// </summary>
        public static String getBusProtocolErrorText(int errCode)
        {
            // The returned pointer refers to text owned by the native library; it is only read
            // here and never freed from managed code. Its ANSI text is copied into a managed
            // string. A null pointer yields null, so callers should allow a null result for codes
            // the driver has no text for.
            return Marshal.PtrToStringAnsi(mbusMaster_getErrorText(errCode));
        }

	}
	
}
