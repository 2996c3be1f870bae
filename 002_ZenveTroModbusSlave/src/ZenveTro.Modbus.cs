using System.Runtime.InteropServices;
using System;

/*
 * Description:
 * 
 * Modbus Slave / Server Library Interface for C#
 */
namespace ZenveTro.Modbus.Slave
{
    public class DllImport
    {
        /// <summary>
        /// Bare module name used by every DllImport in this file. loadDll preloads the same name
        /// from the x86 or x64 subfolder.
        /// </summary>
        public const string DLL_NAME = "libmbusslave";
        
        /// <summary>
        /// LoadLibrary reports a missing file by returning IntPtr.Zero, not by throwing, and that
        /// result is ignored here. The catch below is reached only when kernel32.dll itself cannot
        /// be bound.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        static extern IntPtr LoadLibraryWin32(string dllName);

        // Solution for .NET Compact Framework 1.0
        [DllImport("coredll.dll", EntryPoint = "LoadLibrary")]
        static extern IntPtr LoadLibraryCE(string dllName); 

       /// <summary>
       /// Preloads the native library from the subfolder matching the process bitness, so that
       /// later DllImport calls by the bare name bind to the module already in the process. It
       /// never reports failure. If nothing loads, the first native call fails instead.
       /// </summary>
       public static void loadDll() 
        {
            /*
             * Try to load the library from the 'x86' or 'x64' subdirectory first, then
             * fall back to the Windows CE loader.
             */
            try
            {
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, regardless of the
                // OS. With any other size neither branch loads anything.
                if (is32Bit())
                {
                    // No extension is given, so LoadLibrary appends ".dll" and this asks for
                    // ".\x86\libmbusslave.dll".
                    LoadLibraryWin32(@".\x86\" + DLL_NAME);
                }
                else if (is64Bit())
                {
                    LoadLibraryWin32(@".\x64\" + DLL_NAME);
                }
            }
            catch (Exception)
            {
                try
                {
                    // Reached only when the desktop loader could not be bound. Failures here are
                    // swallowed too, so loadDll always returns normally.
                    LoadLibraryCE(DLL_NAME);
                }
                catch (System.Exception)
                {
                }
            }
        }

        private static bool is64Bit()
        {
            /*
             * True if this is a 64 bit process. Do not
             * use for any other purpose.
             */

            return IntPtr.Size == 8;
        }

        private static bool is32Bit()
        {
            /*
             * True if this is a 32 bit process, e.g. on a 64 bit OS
             * with the platform set to x86.
             */
            return IntPtr.Size == 4;
        }
    }

    public class BusProtocolErrors
    {
        public const int FTALK_SUCCESS = 0;
        public const int FTALK_ILLEGAL_ARGUMENT_ERROR = 1;
        public const int FTALK_ILLEGAL_STATE_ERROR = 2;
        public const int FTALK_EVALUATION_EXPIRED = 3;
        public const int FTALK_NO_DATA_TABLE_ERROR = 4;
        public const int FTALK_ILLEGAL_SLAVE_ADDRESS = 5;
        public const int FTALK_INSUFFICIENT_BUFFER = 6;

        // Transport Layer Errors
        public const int FTALK_IO_ERROR_CLASS = 0x40;                // transport layer errors
        /// <summary>
        /// Transport errors count upward from the 0x40 class value and must stay below 0x80, where
        /// the protocol class begins.
        /// </summary>
        public const int FTALK_IO_ERROR = 0x41;
        public const int FTALK_OPEN_ERR = 0x42;
        public const int FTALK_PORT_ALREADY_OPEN = 0x43;
        public const int FTALK_TCPIP_CONNECT_ERR = 0x44;
        public const int FTALK_CONNECTION_WAS_CLOSED = 0x45;
        public const int FTALK_SOCKET_LIB_ERROR = 0x46;
        public const int FTALK_PORT_ALREADY_BOUND = 0x47;
        public const int FTALK_LISTEN_FAILED = 0x48;
        public const int FTALK_FILEDES_EXCEEDED = 0x49;
        public const int FTALK_PORT_NO_ACCESS = 0x4A;
        public const int FTALK_PORT_NOT_AVAIL = 0x4B;
        public const int FTALK_LINE_BUSY_ERROR = 0x4C;               // Bus busy - something else on same segment tx'ing

        // Master/Slave and Protocol Specific Errors
        public const int FTALK_BUS_PROTOCOL_ERROR_CLASS = 0x80;      // modbus protocol errors
        /// <summary>
        /// Protocol errors count upward from the 0x80 class value and stay below 0xA0, where the
        /// exception-response codes begin.
        /// </summary>
        public const int FTALK_CHECKSUM_ERROR = 0x81;
        public const int FTALK_INVALID_FRAME_ERROR = 0x82;
        public const int FTALK_INVALID_REPLY_ERROR = 0x83;
        public const int FTALK_REPLY_TIMEOUT_ERROR = 0x84;
        public const int FTALK_SEND_TIMEOUT_ERROR = 0x85;
        public const int FTALK_INVALID_MBAP_ID = 0x86;               // Tcp/Ip: received protocol id not 0 -> invalid telegramp
        public const int FTALK_LINE_ERROR = 0x87;                    // rx error, e.g. parity bits
        public const int FTALK_OVERRUN_ERROR = 0x88;

        /// <summary>
        /// Codes from 0xA0 upward are 0xA0 plus the Modbus exception code returned by the slave.
        /// For example, 0xA0 + 0x02 (illegal data address) = 0xA2, and 0xA0 + 0x0B (gateway target
        /// failed to respond) = 0xAB. New exception codes must keep this offset.
        /// </summary>
        public const int FTALK_MBUS_EXCEPTION_RESPONSE = 0xA0;       // modbus exception code from slave
        public const int FTALK_MBUS_ILLEGAL_FUNCTION_RESPONSE = 0xA1;
        public const int FTALK_MBUS_ILLEGAL_ADDRESS_RESPONSE = 0xA2;
        public const int FTALK_MBUS_ILLEGAL_VALUE_RESPONSE = 0xA3;
        public const int FTALK_MBUS_SLAVE_FAILURE_RESPONSE = 0xA4;
        public const int FTALK_MBUS_GW_PATH_UNAVAIL_RESPONSE = 0xAA; // gateway timeout
        public const int FTALK_MBUS_GW_TARGET_FAIL_RESPONSE = 0xAB;  // gateway no response

        /// <summary>
        /// Runs before the first call to getBusProtocolErrorText, so the library is preloaded
        /// before mbusSlave_getErrorText is resolved. Reading the constants does not trigger it,
        /// because they are compile-time constants.
        /// </summary>
        static BusProtocolErrors()
        {
            DllImport.loadDll();
        }

        /// <summary>
        /// A private constructor and only static members: the class is used through its constants
        /// and getBusProtocolErrorText alone.
        /// </summary>
        private BusProtocolErrors()
        {
            // not to be instanciated
        }

        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_getErrorText")]
        unsafe private static extern IntPtr mbusSlave_getErrorText(int errCode);

        /// <summary>
        /// Marshal.PtrToStringAnsi returns null if the library returns a null pointer. The text
        /// stays owned by the library; it is copied here and never freed.
        /// </summary>
        public static string getBusProtocolErrorText(int errCode)
        {
            /**
                * Returns a textual description of the Modbus error code <em>errCode</em>.<br>
                * <br>
                * @param errCode error code assigned to a bus protocol error
                *             (see constants in class BusProtocolErrors).
                * @return bus specific error description.
                 **/

            return Marshal.PtrToStringAnsi(mbusSlave_getErrorText(errCode));          

        }


    }


    /** An abstract class that provides an interface to Data Tables.<br>
     *  Data Tables store different data types.<br>
     *  A customized C# class extends this interface and, therefore, allows the 
     *  re-declaration of the access handlers.</p>
     *  <p><b>Example:</b><code>
     *  <pre>
     *  class CustomDataTable : MbusRtuSlaveProtocol
     *  {
     *      protected override bool readHoldingRegistersTable(int startRef, short[] regArr)
     *      {
     *          return true;
     *      }
     *  }
     *  </pre></code>
     * @see #readEnronRegistersTable(int, int[])
     * @see #writeEnronRegistersTable(int, int[])
     * @see #readInputRegistersTable(int, short[])
     * @see #readCoilsTable(int, bool[])
     * @see #writeCoilsTable(int, bool[])
     **/
    public abstract class MbusDataTableInterface
    {
 
        /// <summary>
        /// Each delegate is kept in a field so it stays reachable for as long as this object does.
        /// A delegate turned into a native function pointer and referenced only from native code
        /// can be collected, which leaves the library holding a dangling callback. Create them once
        /// in the constructor and do not replace them while the library may still call back.
        /// </summary>
        internal ReadHoldingRegistersTableDel  readHoldingRegistersTableVar;
        internal WriteHoldingRegistersTableDel writeHoldingRegistersTableVar;
        internal ReadInputRegistersTableDel    readInputRegistersTableVar;
        internal ReadCoilsTableDel             readCoilsTableVar;
        internal WriteCoilsTableDel            writeCoilsTableVar;
        internal ReadInputDiscretesTableDel    readInputDiscretesTableVar;
        internal ReadEnronRegistersTableDel    readEnronRegistersTableVar;
        internal WriteEnronRegistersTableDel   writeEnronRegistersTableVar;
        internal ReadExceptionStatusDel        readExceptionStatusVar;
        internal TimeOutHandlerDel             timeOutHandlerVar;
        internal ReadFileRecordDel             readFileRecordVar;
        internal WriteFileRecordDel            writeFileRecordVar;
        internal ReportSlaveIdDel              reportSlaveIdVar;
        internal ReportRunIndicatorStatusDel   reportRunIndicatorStatusVar;
        internal ReadDeviceIdentificationDel   readDeviceIdentificationVar;

        ////////////////////////////////////////////////////////////////////    

        protected MbusDataTableInterface()
        {
            // default constructor

            readHoldingRegistersTableVar = new ReadHoldingRegistersTableDel(readHoldingRegistersTableHdlr);
            writeHoldingRegistersTableVar = new WriteHoldingRegistersTableDel(writeHoldingRegistersTableHdlr);
            readInputRegistersTableVar = new ReadInputRegistersTableDel(readInputRegistersTableHdlr);
            readCoilsTableVar = new ReadCoilsTableDel(readCoilsTableHdlr);
            writeCoilsTableVar = new WriteCoilsTableDel(writeCoilsTableHdlr);
            readInputDiscretesTableVar = new ReadInputDiscretesTableDel(readInputDiscretesTableHdlr);
            readEnronRegistersTableVar = new ReadEnronRegistersTableDel(readEnronRegistersTableHdlr);
            writeEnronRegistersTableVar = new WriteEnronRegistersTableDel(writeEnronRegistersTableHdlr);
            readExceptionStatusVar = new ReadExceptionStatusDel(readExceptionStatusHdlr);
            timeOutHandlerVar = new TimeOutHandlerDel(timeOutHandlerHdlr);
            readFileRecordVar = new ReadFileRecordDel(readFileRecordHdlr);
            writeFileRecordVar = new WriteFileRecordDel(writeFileRecordHdlr);
            reportSlaveIdVar = new ReportSlaveIdDel(reportSlaveIdHdlr);
            reportRunIndicatorStatusVar = new ReportRunIndicatorStatusDel(reportRunIndicatorStatusHdlr);
            readDeviceIdentificationVar = new ReadDeviceIdentificationDel(readDeviceIdentificationHdlr);
        }

        ////////////////////////////////////////////////////////////////////    

        protected virtual bool readHoldingRegistersTable(int startRef, 
            [In, Out]short[] regArr)
        {
            return false;    // tell library that the function was not defined and processed
        }

        /// <summary>
        /// Every read handler follows this shape. It allocates a zeroed array of exactly refCnt
        /// elements and lets the override fill it. It then copies all refCnt elements to the native
        /// buffer, whether the override returned true or false. The buffer must hold refCnt shorts,
        /// so refCnt 10 writes 20 bytes. A refCnt of 0 gives an empty array and copies nothing.
        /// </summary>
        private int readHoldingRegistersTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr regArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            short[] regArr = new short[refCnt];
            // The result is taken before the copy. On false the array is still copied, holding
            // zeros or whatever the override wrote before failing; only the returned 0 tells the
            // library not to use it.
            int result = readHoldingRegistersTable(startRef, regArr) ? 1 : 0;
            Marshal.Copy(regArr, 0, regArrPtr, refCnt);

            // out-path, no action needed

            return result;
        }

        ////////////////////////////////////////////////////////////////////    
        protected virtual bool writeHoldingRegistersTable(int startRef, 
            short[] regArr)
        {
            return false;    // tell library that the function was not defined and processed
        }
        
        /// <summary>
        /// Write handlers copy the incoming values into a fresh array before calling the override.
        /// Changes the override makes to that array are never copied back to the native buffer.
        /// </summary>
        private int writeHoldingRegistersTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr regArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            short[] regArr = new short[refCnt];
            Marshal.Copy(regArrPtr, regArr, 0, refCnt);
            if(writeHoldingRegistersTable(startRef, regArr)== false)
                return 0;

            // out-path, no action needed

            return 1;
        }
        
        ////////////////////////////////////////////////////////////////////    
        protected virtual bool readEnronRegistersTable(int startRef, 
            [In, Out]int[] regArr)
        {
            return false;    // tell library that the function was not defined and processed
        }
        
        /// <summary>
        /// Enron registers are 32-bit, so the native buffer must hold refCnt ints; refCnt 4 writes
        /// 16 bytes.
        /// </summary>
        private int readEnronRegistersTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr int32ArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            int[] regArr = new int[refCnt];
            int result = readEnronRegistersTable(startRef, regArr) ? 1 : 0;
            Marshal.Copy(regArr, 0, int32ArrPtr, refCnt);

            // out-path, no action needed

            return result;
        }
        
        ////////////////////////////////////////////////////////////////////    
       
        protected virtual bool writeEnronRegistersTable(int startRef, 
            int[] regArr)
        {
            return false;
        }

        /// <summary>
        /// Reads refCnt ints from the native buffer, so refCnt 2 reads 8 bytes. The copy is taken
        /// before the override runs and is not written back.
        /// </summary>
        private int writeEnronRegistersTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr int32ArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            int[] regArr = new int[refCnt];
            Marshal.Copy(int32ArrPtr, regArr, 0, refCnt);
            if (writeEnronRegistersTable(startRef, regArr) == false)
                return 0;

            // out-path, no action needed
            return 1;
        }
        
        ////////////////////////////////////////////////////////////////////    

        protected virtual bool readInputRegistersTable(int startRef, 
            [In, Out]short[] regArr)
        {
            return false;
        }
        
        private int readInputRegistersTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr regArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            short[] regArr = new short[refCnt];
            int result = readInputRegistersTable(startRef, regArr) ? 1 : 0;
            Marshal.Copy(regArr, 0, regArrPtr, refCnt);
            // out-path, no action needed

            return result;
        }

        ////////////////////////////////////////////////////////////////////    

        protected virtual bool readCoilsTable(int startRef, [In, Out]bool[] bitArr)
        {
            return false;
        }   
        
        private int readCoilsTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr byteArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // Marshal.Copy has no bool overload, so coil states go through a byte array with one
            // byte per coil, not packed into bits. For example, refCnt 10 writes 10 bytes, each 0
            // or 1.
            bool[] bitArr = new bool[refCnt];
            byte[] tmp = new byte[refCnt];
            int result = readCoilsTable(startRef, bitArr) ? 1 : 0;
            for(int i = 0; i < refCnt; i++)
            	tmp[i] = (byte)(bitArr[i] ?  1 : 0);			// conversion to 0/1
            Marshal.Copy(tmp, 0, byteArrPtr, refCnt);

            // out-path, no action needed

            return result;
        }   
        
        ////////////////////////////////////////////////////////////////////    

        protected virtual bool writeCoilsTable(int startRef, bool[] bitArr)
        {
            return false;
        }

        private int writeCoilsTableHdlr(int startRef,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr byteArrPtr,
            int refCnt,
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            bool[] bitArr = new bool[refCnt];
            byte[] tmp = new byte[refCnt];
            Marshal.Copy(byteArrPtr, tmp, 0, refCnt);
            // Any nonzero byte counts as a set coil, not only 1.
            for (int i = 0; i < refCnt; i++)
                bitArr[i] = tmp[i] != 0; // conversion from 0/1

            if (writeCoilsTable(startRef, bitArr) == false)
                return 0;
            
            // no action needed
            return 1;
        }

        ////////////////////////////////////////////////////////////////////    

        protected virtual bool readInputDiscretesTable(int startRef, [In, Out]bool[] bitArr)
        {
            return false;
        }

        /// <summary>
        /// Same layout as the coil read: one byte per input, 0 or 1, copied even when the override
        /// returns false.
        /// </summary>
        private int readInputDiscretesTableHdlr(int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr byteArrPtr,
            int refCnt, 
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            bool[] bitArr = new bool[refCnt];
            byte[] tmp = new byte[refCnt];
            int result = readInputDiscretesTable(startRef, bitArr)? 1 : 0;
            for(int i = 0; i < refCnt; i++)
            	tmp[i] = (byte)(bitArr[i] ?  1 : 0);			// conversion to 0/1
            Marshal.Copy(tmp, 0, byteArrPtr, refCnt);

            // no action needed

            return result;
        }

        ////////////////////////////////////////////////////////////////////    
        protected virtual bool readFileRecord(int refType, int fileNo, int startRef, [In, Out]short[] regArr)
        {
            return false; // Not implemented.
        }
        
        /// <summary>
        /// Same contract as the holding register read. refType and fileNo pass through unchanged,
        /// and the buffer must hold refCnt shorts.
        /// </summary>
        private int readFileRecordHdlr(int refType, 
                                       int fileNo,
                                       int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr regArrPtr,
            int refCnt,
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            short[]  regArr   = new short[refCnt];
            int      result   = readFileRecord(refType, fileNo, startRef, regArr) ? 1 : 0;
            Marshal.Copy(regArr, 0,regArrPtr, refCnt);

            // out-path, no action needed

            return result;
        }
        
        ////////////////////////////////////////////////////////////////////    
        protected virtual bool writeFileRecord(int refType, int fileNo, int startRef, short[] regArr)
        {
            return false; // Not implemented.
        }

        /// <summary>
        /// The values are copied in before the override runs; edits to regArr do not reach the
        /// library.
        /// </summary>
        private int writeFileRecordHdlr(int refType, 
                                        int fileNo,
                                        int startRef, 
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr regArrPtr,
            int refCnt,
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            short[]  regArr = new short[refCnt];
            Marshal.Copy(regArrPtr, regArr, 0, refCnt);
            if (writeFileRecord(refType, fileNo, startRef, regArr) == false)
                return 0;

            // out-path, no action needed
            return 1;
        }

        ////////////////////////////////////////////////////////////////////
        
        protected virtual Byte readExceptionStatus()
        {
            return 0;
        }
        
        /// <summary>
        /// The status byte goes back to the library unchanged; without an override it is 0.
        /// </summary>
        private Byte readExceptionStatusHdlr([MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            Byte result = readExceptionStatus();

            // out-path, no action needed
            return result;
        }
        
        ////////////////////////////////////////////////////////////////////    
        
        protected virtual string reportSlaveId()
        {
            return null; // not implemented
        }
        
        /// <summary>
        /// Returns the number of bytes written, capped at len, with no terminating zero.
        /// ASCIIEncoding replaces characters outside ASCII with '?'. For example, "Pump-3" with len
        /// 32 writes 6 bytes and returns 6, while with len 4 it writes "Pump" and returns 4.
        /// </summary>
        private int reportSlaveIdHdlr(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr bufferPtr,
            int len, // size of buffer
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            string result = reportSlaveId();
            // A null result returns 0. An empty string also ends up returning 0, so the library
            // cannot tell an empty id from an unimplemented one.
            if (result == null)
                return 0;

            // convert UTF16 to ascii
            System.Text.ASCIIEncoding ec = new System.Text.ASCIIEncoding();
            byte[] buf = ec.GetBytes(result);
            if (buf.Length < len) len = buf.Length;

            // out-path, copy unmanaged value into buffer
            Marshal.Copy(buf, 0, bufferPtr, len);
            return len;
        }

        ////////////////////////////////////////////////////////////////////    
        
        protected virtual bool reportRunIndicatorStatus()
        {
            return false; // not implemented
        }
        
        /// <summary>
        /// true maps to 1 and false to 0; the default override reports 0.
        /// </summary>
        private int reportRunIndicatorStatusHdlr(
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            if (reportRunIndicatorStatus() == false)
                return 0;

            // out-path, no action needed
            return 1; 
        }
       
        ////////////////////////////////////////////////////////////////////    
        
        protected virtual string readDeviceIdentification(int objId)
        {
            return null; // not implemented
        }
        
        /// <summary>
        /// Same encoding and capping as reportSlaveIdHdlr. A null bufferPtr skips the copy but
        /// still returns the smaller of the encoded length and len.
        /// </summary>
        private int readDeviceIdentificationHdlr(int objId,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr bufferPtr,
            int len, // size of buffer
            [MarshalAs(UnmanagedType.LPStruct)] IntPtr masterInfoPtr)
        {
            // in-path, no action needed

            // convert information from unmanaged code to managed objects
            _masterInfo = (MasterInfo)Marshal.PtrToStructure(masterInfoPtr, typeof(MasterInfo));

            // call protected function that may internally be overloaded
            string result = readDeviceIdentification(objId);
            if (result == null)
                return 0;

            // convert UTF16 to ascii
            System.Text.ASCIIEncoding ec = new System.Text.ASCIIEncoding();
            byte[] buf = ec.GetBytes(result);
            if (buf.Length < len) len = buf.Length;

            // out-path, copy unmanaged value into buffer
            if (bufferPtr != System.IntPtr.Zero)
                Marshal.Copy(buf, 0, bufferPtr, len);
            return len;
        }

        ////////////////////////////////////////////////////////////////////    

        protected virtual void timeOutHandler(){}
        
        /// <summary>
        /// A timeout carries no master info, so the field is cleared before the handler runs.
        /// getMasterInfo therefore returns null inside timeOutHandler and keeps returning null
        /// until the next request arrives.
        /// </summary>
        private void timeOutHandlerHdlr()
        {
            // No conversion needed since no parameters are passed to the 
            // virtual function
            _masterInfo = null;
            timeOutHandler();   // call customized handler
        }

        ////////////////////////////////////////////////////////////////////    

        private MasterInfo? _masterInfo;

        /// <summary>
        /// Returns the master of the most recent callback, not a per-request copy. Inside an
        /// overridden table handler it describes the request being served, because each handler
        /// stores it before calling the override. The field is shared by all handlers of this
        /// object.
        /// </summary>
        protected MasterInfo? getMasterInfo()
        {
            return _masterInfo;
        }
    }


    /// <summary>
    /// Common server slave protocol for modbus RTU and modbus ASCII, <br>
    /// using the serial line (RS232 or RS485) as transport layer. <br>
    /// </summary>
    public class MbusSerialServerBase : MbusSlaveServer
    {
        // Serial specific parameters
        public const int SER_DATABITS_7 = 7;
        /// <summary>
        /// Data and stop bits are plain counts and parity is 0, 1 or 2. All are passed to the
        /// library unchanged.
        /// </summary>
        public const int SER_DATABITS_8 = 8;
        public const int SER_STOPBITS_1 = 1;
        public const int SER_STOPBITS_2 = 2;
        public const int SER_PARITY_NONE = 0;
        public const int SER_PARITY_ODD = 1;
        public const int SER_PARITY_EVEN = 2;

        // serial protocol parameters
        internal string fPortName;
        /// <summary>
        /// The properties only write these fields. The library sees the values only when
        /// startupServer() is called, so changing them later does not reach a port that is already
        /// open.
        /// </summary>
        internal int    fBaudRate;
        internal int    fDataBits;
        internal int    fStopBits;
        internal int    fParity;

        /// <summary>
        /// portName is marshaled as an ANSI string, the default for DllImport.
        /// </summary>
        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_startupSerialServer")]
        unsafe private static extern int mbusSlave_startupSerialServer(IntPtr mbusHdl, 
                                                                string portName,
                                                                int baudRate,
                                                                int dataBits,
                                                                int stopBits, 
                                                                int parity);

        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_enableRs485Mode")]
        unsafe private static extern int mbusSlave_enableRs485Mode(IntPtr mbusHdl, 
                                                                int rtsDelay);

        /// <summary>
        /// The serial port, e.g. "COM1" or "/dev/ttyS1"
        /// </summary>
        public string portName
        {
            get { return fPortName; }
            set { fPortName = value; }
        }
        /// <summary>
        /// Sets the port speed in baud
        /// </summary>
        public int baudRate
        {
            get { return fBaudRate; }
            set { fBaudRate = value; }
        }
        /// <summary>
        /// The number of data bits, e.g. SER_DATABITS_7 (for ASCII) or SER_DATABITS_8 (for RTU and as default) 
        /// </summary>
        public int dataBits
        {
            get { return fDataBits; }
            set { fDataBits = value; }
        }
        /// <summary>
        /// The number of stop bits in a frame, e.g. SER_STOPBITS_1 or SER_STOPBITS_2
        /// </summary>
        public int stopBits
        {
            get { return fStopBits; }
            set { fStopBits = value; }
        }
        /// <summary>
        /// The parity bit, e.g. SER_PARITY_NONE, SER_PARITY_ODD or SER_PARITY_EVEN
        /// </summary>
        public int parity
        {
            get { return fParity; }
            set { fParity = value; }
        }

        /// <summary>
        /// The defaults are COM1 at 19200 baud with 8 data bits, even parity and 1 stop bit.
        /// </summary>
        public MbusSerialServerBase()
        {
            fPortName = "COM1";
            fParity = MbusSerialServerBase.SER_PARITY_EVEN;
            fDataBits = MbusSerialServerBase.SER_DATABITS_8;
            fStopBits = MbusSerialServerBase.SER_STOPBITS_1;
            fBaudRate = 19200;
        }

        public int startupServer()
        {
            /**
                * Opens the Modbus serial port with the current parameters.
                * The protocol type (RTU or ASCII) is given by the 
                * instantiated class. <br>
                * @return	Returns 0 on success, according to error codes listed in BusProtocolErrors class.
                * <!--
                * @see BusProtocolErrors#FTALK_OPEN_ERR
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_OPEN
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_BOUND
                * @see BusProtocolErrors#FTALK_PORT_NOT_AVAIL
                * @see BusProtocolErrors#FTALK_SOCKET_LIB_ERROR
                 *-->
                */
            return mbusSlave_startupSerialServer(mbusHdl, fPortName, fBaudRate, fDataBits, fStopBits, fParity);
        }

        public int startupServer(string portName, int baudRate, int dataBits, int stopBits, int parity)
        {
            /**
                * Opens the Modbus serial port and sets the different parameters.
                * The protocol type (RTU or ASCII) is given by the 
                * instantiated class. <br>
                * @param	portName The serial port, e.g. "COM1" or "/dev/ttyS1"
                * @param	baudRate Sets the port speed in baud
                * @param	dataBits The number of data bits, e.g. SER_DATABITS_7 (for ASCII) or SER_DATABITS_8 (for RTU and as default) 
                * @param	stopBits The number of stop bits in a frame, e.g. SER_STOPBITS_1 or SER_STOPBITS_2
                * @param	parity The parity bit, e.g. SER_PARITY_NONE, SER_PARITY_ODD or SER_PARITY_EVEN
                * @return	Returns 0 on success.
                <!--
                * @see BusProtocolErrors#FTALK_OPEN_ERR
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_OPEN
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_BOUND
                * @see BusProtocolErrors#FTALK_PORT_NOT_AVAIL
                * @see BusProtocolErrors#FTALK_SOCKET_LIB_ERROR
                 -->
                */
            fPortName = portName;
            // The arguments overwrite the stored settings, so a later parameterless
            // startupServer() reuses them.
            fBaudRate = baudRate;
            fDataBits = dataBits;
            fStopBits = stopBits;
            fParity   = parity;

            return mbusSlave_startupSerialServer(mbusHdl, fPortName, fBaudRate, fDataBits, fStopBits, fParity);
        }

        /// <summary>
        /// The delay is passed to the library unchanged, in microseconds.
        /// </summary>
        public int enableRs485Mode(int rtsDelay)
        {
            /**
            * Enable the RS485 control of Request to Send (RTS) signal.<br>
            * @param rtsDelay   Value is set in micro seconds.
            * @return                   Returns 0 on success.
            * 
            * <!--
            * @see BusProtocolErrors#FTALK_ILLEGAL_ARGUMENT_ERROR
            *-->
            */

            return mbusSlave_enableRs485Mode(mbusHdl, rtsDelay);
        }
        }

    /// <summary>
    /// Deprecated. Renamed to MbusSerialServerBase
    /// </summary>
    [System.Obsolete("This class has been renamed. Use MbusSerialServerBase instead.")]
    public abstract class MbusSerialSlaveProtocol
    {
        /// <summary>
        /// These values must stay equal to those in MbusSerialServerBase; code that still uses the
        /// old name depends on them.
        /// </summary>
        public const int SER_DATABITS_7 = 7;
        public const int SER_DATABITS_8 = 8;
        public const int SER_STOPBITS_1 = 1;
        public const int SER_STOPBITS_2 = 2;
        public const int SER_PARITY_NONE = 0;
        public const int SER_PARITY_ODD = 1;
        public const int SER_PARITY_EVEN = 2;
    }

    /// <summary>
    /// Modbus slave implementation for Rtu form i.e. Modbus RTU slave / server
    /// </summary>
    /// <example>
    /// <code>
    /// using System;
    /// using System.Runtime.InteropServices;
    /// 
    /// using ZenveTro.Modbus.Slave;
    /// 
    /// namespace MbusTestSlaveApp
    /// {
    ///     class CustomSlave : MbusRtuSlaveProtocol           // inherits from MbusDataTableInterface over MbusSerialServerBase over MbusSlaveServer
    ///     {
    ///         private int[] enronReg = { 100, 0, 0, 0 };
    ///         private short[] holdingReg = new short[100];
    /// 
    ///         public CustomSlave() : base()
    ///         {
    ///             debugMode = true;                   // turn on debugging
    ///             portName = "COM3";                  // set Windows serial port, e.g. "COM3"
    ///             baudRate = 115200;                  // set serial port at baud rate of 115200 baud
    ///             dataBits = SER_DATABITS_8;          // using 8 databits
    ///             parity = SER_PARITY_NONE;           // and no parity
    ///         }
    /// 
    ///         protected override bool readEnronRegistersTable(int startRef, [In, Out]int[] refArray)
    ///         {
    ///             for (int index= 0; index < refArray.Length; index++)
    ///             {
    ///                 refArray[index] = enronReg[startRef+index];  // map 3x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    /// 
    ///         protected override bool writeEnronRegistersTable(int startRef, int[] refArray)
    ///         {
    ///             for (int index= 0; index < refArray.Length; index++)
    ///             {
    ///                 enronReg[startRef+index] = refArray[index];  // map 3x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    /// 
    ///         protected override bool readHoldingRegistersTable(int startRef, [In, Out]short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 regArr[index] = holdingReg[startRef+index];  // map 4x register
    ///             }
    ///             return true;
    ///         }
    /// 
    ///         protected override bool writeHoldingRegistersTable(int startRef, short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 holdingReg[startRef+index] = regArr[index];  // map 4x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    /// 
    ///         protected override bool readInputRegistersTable(int startRef, [In, Out]short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 regArr[index] = holdingReg[startRef+index];  // map 4x register as 3x register
    ///             }
    ///             return true;
    ///         }
    /// 
    ///         // more tables are available and can overload (re-declare) their access implameations:
    ///         // e.g. the 0x Coil Bit Access, 1x Discrete Input Bit Access
    /// 
    ///     }
    /// }
    /// </code>
    /// </example>
    public class MbusRtuSlaveProtocol : MbusSerialServerBase
    {
        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_createRtuProtocol")]
        unsafe private static extern IntPtr mbusSlave_createRtuProtocol();

        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_setFrameTolerance")]
        unsafe private static extern int mbusSlave_setFrameTolerance(IntPtr mbusHdl, int frameToleranceMs);

        /// <summary>
        /// Creates the native RTU protocol object. A zero handle throws, so a constructed instance
        /// always holds a nonzero mbusHdl.
        /// </summary>
        public MbusRtuSlaveProtocol()
        {
            /**
                    * Modbus slave implementation for the RTU form
                    */
            mbusHdl = mbusSlave_createRtuProtocol();
            if (mbusHdl.Equals(IntPtr.Zero))
            {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }
        /// <summary>
        /// The tolerance is in milliseconds and is passed on unchanged.
        /// </summary>
        public int setFrameTolerance(int frameToleranceMs)
        {
            /**
                * Set timeout between single characters to identify the beginning of a new frame.
                * @param frameToleranceMs The time interval in miliseconds between single characters to identify the beginning of a new frame.
                * @return                 Returns 0 on success, or error on < 0.
                */
            return mbusSlave_setFrameTolerance(mbusHdl, frameToleranceMs);
        }
    }

    /// <summary>
    /// Modbus slave implementation for Ascii form i.e. Modbus ASCII slave / server
    /// </summary>
    /// <example>
    /// <code>
    /// using System;
    /// using System.Runtime.InteropServices;
    /// 
    /// using ZenveTro.Modbus.Slave;
    /// 
    /// namespace MbusTestSlaveApp
    /// {
    ///     class CustomSlave : MbusAsciiSlaveProtocol       // inherits from MbusDataTableInterface over MbusSerialServerBase over MbusSlaveServer
    ///     {
    ///         private int[] enronReg = { 100, 0, 0, 0 };
    ///         private short[] holdingReg = new short[100];
    ///
    ///         public CustomSlave() : base()
    ///         {
    ///             debugMode = true;                   // turn on debugging
    ///             portName = "COM3";                  // set Windows serial port, e.g. "COM3"
    ///             baudRate = 115200;                  // set serial port at baud rate of 115200 baud
    ///             dataBits = SER_DATABITS_7;          // using 7 databits
    ///             parity = SER_PARITY_EVEN;           // and with even parity
    ///         }
    ///         protected override bool readEnronRegistersTable(int startRef, [In, Out]int[] refArray)
    ///         {
    ///             for (int index= 0; index < refArray.Length; index++)
    ///             {
    ///                 refArray[index] = enronReg[startRef+index];  // map 3x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    ///
    ///         protected override bool writeEnronRegistersTable(int startRef, int[] refArray)
    ///         {
    ///             for (int index= 0; index < refArray.Length; index++)
    ///             {
    ///                 enronReg[startRef+index] = refArray[index];  // map 3x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    ///
    ///         protected override bool readHoldingRegistersTable(int startRef, [In, Out]short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 regArr[index] = holdingReg[startRef+index];  // map 4x register
    ///             }
    ///             return true;
    ///         }
    ///
    ///         protected override bool writeHoldingRegistersTable(int startRef, short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 holdingReg[startRef+index] = regArr[index];  // map 4x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    ///
    ///         protected override bool readInputRegistersTable(int startRef, [In, Out]short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 regArr[index] = holdingReg[startRef+index];  // map 4x register as 3x register
    ///             }
    ///             return true;
    ///         }
    /// 
    ///         // more tables are available and can overload (re-declare) their access implameations:
    ///         // e.g. the 0x Coil Bit Access, 1x Discrete Input Bit Access
    ///
    ///     }
    ///
    /// }
    /// 
    /// </code>
    /// </example>
    public class MbusAsciiSlaveProtocol : MbusSerialServerBase
    {
        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_createAsciiProtocol")]
        unsafe private static extern IntPtr mbusSlave_createAsciiProtocol();

        /// <summary>
        /// Same rule as the RTU constructor: a zero handle from the library throws, so no instance
        /// exists without a native object.
        /// </summary>
        public MbusAsciiSlaveProtocol()
        {
            /**
                    * Modbus slave implementation for the Ascii form *
                    */
            mbusHdl = mbusSlave_createAsciiProtocol();
            if (mbusHdl.Equals(IntPtr.Zero))
            {
                throw new OutOfMemoryException("Instanciation of protocol object failed");
            }
        }
    }
    
    /// <summary>
    /// Modbus TCP slave implementation.
    /// </summary>
    /// <example>
    /// <code>
    /// using System;
    /// using System.Runtime.InteropServices;
    /// using ZenveTro.Modbus.Slave;
    /// 
    /// namespace MbusTestSlaveApp
    /// {
    ///     class CustomSlave : MbusTcpSlaveProtocol                // inherits from MbusDataTableInterface over MbusIpServerBase over MbusSlaveServer
    ///     {
    ///         private short[] _holdingRegister = new short[1000];
    /// 
    ///         public CustomSlave() : base()
    ///         {
    ///             debugMode = true;                   // turn on debugging
    ///         }
    /// 
    ///         protected override bool readHoldingRegistersTable(int startRef, [In, Out]short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 regArr[index] = _holdingRegister[startRef+index];  // map 4x register
    ///             }
    ///             return true;
    ///         }
    /// 
    ///         protected override bool writeHoldingRegistersTable(int startRef, short[] regArr)
    ///         {
    ///             for (int index= 0; index < regArr.Length; index++)
    ///             {
    ///                 _holdingRegister[startRef+index] = regArr[index];  // map 4x register
    ///             }
    ///             return true;            // processed successfully
    ///         }
    ///
    ///         // more tables are available and can overload (re-declare) their access implameations:
    ///         // e.g. the 0x Coil Bit Access, 1x Discrete Input Bit Access
    /// 
    ///     }
    /// }
    /// </code>
    /// </example>
    public class MbusIpServerBase : MbusSlaveServer
    {
        internal string fHostName;
        
        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_startupIpServer")]
        unsafe private static extern int mbusSlave_startupIpServer(IntPtr mbusHdl, 
                                                                  string hostName);
        
        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_setPort")]
        unsafe private static extern int mbusSlave_setPort(IntPtr mbusHdl,
                                                                  ushort portNo);
        
        [DllImport(DllImport.DLL_NAME, EntryPoint = "mbusSlave_getPort")]
        unsafe private static extern ushort mbusSlave_getPort(IntPtr mbusHdl);

        /// <summary>
        /// The ip address or network name, e.g. 192.168.3.3, where the modbus tcp/ip (slave) server 
        /// shall serve at the network
        /// </summary>
        public string hostName 
        { 
            get { return fHostName; }
            set { fHostName = value; }
        }
        /// <summary>
        /// Port where the modbus tcp/ip (slave) server shall be accessiblefrom the network
        /// </summary>
        public int port
        {
            // Unlike hostName, the port is not cached here. Get and set go straight to the
            // library, and set throws for values outside 0 to 65535.
            get { return getPort(); }
            set { setPort(value); }
        }

        /*
         * Event data passed to subscribers of pollEvent, holding the ip address of the polling source.
         */
        public class IpEventArgs: EventArgs
        {
            public string ipAddr;

            /// <summary>
            /// The constructor is internal, so only this library creates these arguments;
            /// subscribers only read ipAddr.
            /// </summary>
            internal IpEventArgs(string _ipAddr)
            {
                ipAddr = _ipAddr;
            }
        }

        public event EventHandler<IpEventArgs> pollEvent;

        /// <summary>
        /// Raised synchronously on the thread the library calls back on. The callback does not
        /// return to the library until every subscriber has run. With no subscribers it does
        /// nothing.
        /// </summary>
        internal void pollEventHdlr( [MarshalAs(UnmanagedType.LPStr)]string ipAddr)
        {
            /**
                * Each time the Modbus tcp/ip server is polled, this method raises pollEvent.<br>
                * <br>
                * Users may subscribe to pollEvent with own actions like printing an informational message,
                * process pending UI messages, update internal variables that shall be locked during modbus tcp
                * access, etc.
                */
            if (pollEvent != null)
                pollEvent(this, new IpEventArgs(ipAddr));
            // Returning hands control back to the library.
            return;
        }

        /// <summary>
        /// Cdecl must match the calling convention of the native callback. ipAddr arrives as a
        /// null-terminated ANSI string and is copied into a managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void PollEventDel( [MarshalAs(UnmanagedType.LPStr)]string ipAddr);
        /// <summary>
        /// Holds the poll delegate for the same reason as the table delegates: it must stay
        /// reachable while native code holds its pointer.
        /// </summary>
        internal PollEventDel pollEventVar;

        /// <summary>
        /// Uses the stored host name. If it was never set, null is passed, which marshals as a null
        /// pointer.
        /// </summary>
        public int startupServer()
        {
            /** 
                    * Opens the Modbus TCP/IP port with the standard port 502 (defined in RFC).<br>
                    * Port (502 for Modbus tcp/ip) must not be modified unless privileges are given by IANA
                    * (http://www.iana.org/assignments/port-numbers).<br>
                    * @return Returns 0 on success, or one of the negative error codes listed in BusProtocolErrors on error.
                <!--
                * @see BusProtocolErrors#FTALK_OPEN_ERR
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_OPEN
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_BOUND
                * @see BusProtocolErrors#FTALK_PORT_NO_ACCESS      
                * @see BusProtocolErrors#FTALK_SOCKET_LIB_ERROR 
                -->
                    */
            return startupServer(fHostName);
        }
        
        public int startupServer(string hostName)
        {
            /** 
                    * Opens the Modbus TCP/IP port with the standard port 502 (defined in RFC).<br>
                    * Port (502 for Modbus TCP/IP) must not be modified unless privileges are given by IANA
                    * (http://www.iana.org/assignments/port-numbers).<br>
                    * @param	hostName The internet address where the modbus server shall be accessible from the tcp/ip network, 
                    *              e.g. "192.168.3.4".
                    * @return Returns 0 on success, or one of the negative error codes listed in BusProtocolErrors on error.
                <!--
                * @see BusProtocolErrors#FTALK_OPEN_ERR
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_OPEN
                * @see BusProtocolErrors#FTALK_PORT_ALREADY_BOUND
                * @see BusProtocolErrors#FTALK_PORT_NO_ACCESS      
                * @see BusProtocolErrors#FTALK_SOCKET_LIB_ERROR 
                -->
                    */
            fHostName = hostName;   // remember hostname
            // The host name is stored before the call, so it is kept even when startup fails.
            return mbusSlave_startupIpServer(mbusHdl, fHostName);
        }
        
        /// <summary>
        /// Out-of-range values throw ArgumentOutOfRangeException before the library is called.
        /// </summary>
        public int setPort(int portNo)
        {
            /**
                    * Allows the user to change the Modbus port from its standard of 502.
                    * Must be called before startupServer()/.
                    * @param	portNo Any value between 0 and 65535 is acceptable.
                    * @return	Returns 0 on success, or one of the negative error codes listed in BusProtocolErrors on error.
                    <!--
                    * @see BusProtocolErrors#FTALK_ILLEGAL_ARGUMENT_ERROR
                    -->
                    */
            if (portNo < 0 || portNo > 65535)
                throw new ArgumentOutOfRangeException("Port out of range");
            // The range check above keeps this cast lossless. 502 passes unchanged, while 70000
            // would otherwise wrap to 4464 as a ushort.
            return mbusSlave_setPort(mbusHdl, (ushort)portNo);
        }
        
        /// <summary>
        /// The library returns a ushort, widened here to int, so the result is always between 0 and
        /// 65535 and can never be negative.
        /// </summary>
        public int getPort()
        {
            /**
                    * Retrieves the currently used Port value.
                    * @return	Returns the port value on success.
                    <!--
                    * @see BusProtocolErrors#FTALK_ILLEGAL_STATE_ERROR
                    -->
                    */
            return mbusSlave_getPort(mbusHdl);
        }

    } // eoc

}
