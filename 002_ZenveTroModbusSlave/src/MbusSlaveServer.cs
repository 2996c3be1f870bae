/*
 * Wraps a native Modbus slave library behind an abstract, disposable class that holds one native
 * handle in mbusHdl. The static constructor runs DllImport.loadDll before any extern call can be
 * reached. Each public method forwards mbusHdl to one native entry point, and nothing here assigns
 * a live handle. Disposal destroys the native protocol object once, whether through Dispose or the
 * finalizer, and then zeroes the handle.
 */
namespace ZenveTro.Modbus.Slave
{
    using System;
    using System.Runtime.InteropServices;

    public abstract class MbusSlaveServer : IDisposable
    {
        /// <summary>
        /// Runs once per type before the first static or instance member is used, so the library is
        /// loaded before any P/Invoke below binds.
        /// </summary>
        static MbusSlaveServer()
        {
            DllImport.loadDll();
        }

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_destroyProtocol")]
        internal static extern void mbusSlave_destroyProtocol(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_configureCallbacks")]
        private static extern int mbusSlave_configureCallbacks(IntPtr mbusHdl, int slaveAddr, ReadHoldingRegistersTableDel readHoldingRegistersTableVar, WriteHoldingRegistersTableDel writeHoldingRegistersTableVar, ReadInputRegistersTableDel readInputRegistersTableVar, ReadCoilsTableDel readCoilsTableVar, WriteCoilsTableDel writeCoilsTableVar, ReadInputDiscretesTableDel readInputDiscretesTableVar, ReadEnronRegistersTableDel readEnronRegistersTableVar, WriteEnronRegistersTableDel writeEnronRegistersTableVar, ReadExceptionStatusDel readExceptionStatusVar, TimeOutHandlerDel timeOutHandlerVar, ReadFileRecordDel readFileRecordVar, WriteFileRecordDel writeFileRecordVar, ReportSlaveIdDel reportSlaveIdVar, ReportRunIndicatorStatusDel reportRunIndicatorStatusVar, ReadDeviceIdentificationDel readDeviceIdentificationVar);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_serverLoop")]
        private static extern int mbusSlave_serverLoop(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_isStarted")]
        private static extern int mbusSlave_isStarted(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_shutdownServer")]
        private static extern void mbusSlave_shutdownServer(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_getConnectionStatus")]
        private static extern int mbusSlave_getConnectionStatus(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_setTimeout")]
        private static extern int mbusSlave_setTimeout(IntPtr mbusHdl, int timeOut);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_getTimeout")]
        private static extern int mbusSlave_getTimeout(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_getTotalCounter")]
        private static extern int mbusSlave_getTotalCounter(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_resetTotalCounter")]
        private static extern void mbusSlave_resetTotalCounter(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_getSuccessCounter")]
        private static extern int mbusSlave_getSuccessCounter(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_resetSuccessCounter")]
        private static extern void mbusSlave_resetSuccessCounter(IntPtr mbusHdl);

        [DllImport("libmbusslave", EntryPoint = "mbusSlave_getPackageVersion")]
        private static extern IntPtr mbusSlave_getPackageVersion();

        /// <summary>
        /// Forwards to getTimeout and setTimeout; the setter drops the native status code that
        /// setTimeout returns.
        /// </summary>
        public int timeout
        {
            get
            {
                return this.getTimeout();
            }
            set
            {
                this.setTimeout(value);
            }
        }

        /// <summary>
        /// Suppressing finalization after the explicit release stops the finalizer from running
        /// cleanup a second time.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is ignored, so the finalizer thread also calls the native destroy;
        /// the disposed guard keeps it to a single call per instance.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                mbusSlave_destroyProtocol(this.mbusHdl);
                this.mbusHdl = IntPtr.Zero;
            }
            this.disposed = true;
        }

        ~MbusSlaveServer()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Each delegate field is marshalled to a native function pointer that stays valid only
        /// while that delegate object is reachable. The int result is the native status, returned
        /// unchanged.
        /// </summary>
        public int addDataTable(int slaveAddr, MbusDataTableInterface dataTable)
        {
            return mbusSlave_configureCallbacks(this.mbusHdl, slaveAddr, dataTable.readHoldingRegistersTableVar, dataTable.writeHoldingRegistersTableVar, dataTable.readInputRegistersTableVar, dataTable.readCoilsTableVar, dataTable.writeCoilsTableVar, dataTable.readInputDiscretesTableVar, dataTable.readEnronRegistersTableVar, dataTable.writeEnronRegistersTableVar, dataTable.readExceptionStatusVar, dataTable.timeOutHandlerVar, dataTable.readFileRecordVar, dataTable.writeFileRecordVar, dataTable.reportSlaveIdVar, dataTable.reportRunIndicatorStatusVar, dataTable.readDeviceIdentificationVar);
        }

        public int serverLoop()
        {
            return mbusSlave_serverLoop(this.mbusHdl);
        }

        /// <summary>
        /// Any nonzero native result maps to true, for example 1 or -1 both give true.
        /// </summary>
        public bool isStarted()
        {
            return (mbusSlave_isStarted(this.mbusHdl) != 0);
        }

        public void shutdownServer()
        {
            mbusSlave_shutdownServer(this.mbusHdl);
        }

        public bool getConnectionStatus()
        {
            return (mbusSlave_getConnectionStatus(this.mbusHdl) != 0);
        }

        /// <summary>
        /// Returns the native status code unchanged; the property setter above discards it.
        /// </summary>
        public int setTimeout(int timeOut)
        {
            return mbusSlave_setTimeout(this.mbusHdl, timeOut);
        }

        public int getTimeout()
        {
            return mbusSlave_getTimeout(this.mbusHdl);
        }

        /// <summary>
        /// Total and success counters each have their own reset, so clearing one leaves the other
        /// as it was.
        /// </summary>
        public int getTotalCounter()
        {
            return mbusSlave_getTotalCounter(this.mbusHdl);
        }

        public void resetTotalCounter()
        {
            mbusSlave_resetTotalCounter(this.mbusHdl);
        }

        public int getSuccessCounter()
        {
            return mbusSlave_getSuccessCounter(this.mbusHdl);
        }

        public void resetSuccessCounter()
        {
            mbusSlave_resetSuccessCounter(this.mbusHdl);
        }

        /// <summary>
        /// Being static, this needs no handle, and calling it still triggers the static constructor
        /// first. PtrToStringAnsi copies the native ANSI string into a managed string and returns
        /// null if the pointer is zero.
        /// </summary>
        public static string getPackageVersion()
        {
            return Marshal.PtrToStringAnsi(mbusSlave_getPackageVersion());
        }

        /// <summary>
        /// Set after the first Dispose call, whether or not the native destroy ran, so later calls
        /// skip it.
        /// </summary>
        internal bool disposed;
        /// <summary>
        /// Zeroed after destroy; wrappers called after Dispose pass this zero handle to the
        /// library.
        /// </summary>
        protected IntPtr mbusHdl;
    }
}
