/*
 * Wraps a native Modbus master library for .NET: each public method passes the protected handle
 * mbusHdl and its own arguments to a matching extern entry point and, where that entry point
 * returns one, hands the int result code back to the caller. No handle is opened here, so a
 * derived type must assign mbusHdl before any call, and Dispose or the finalizer destroys it and
 * sets it back to zero. Boolean arrays are staged through int arrays holding 0 or 1. The
 * polymorphic register methods choose a 16-bit, 32-bit, float, 64-bit or double entry point from
 * the array's runtime type. File records and device identification pass through unmanaged memory
 * that is allocated and freed inside the same call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// Every instance method reads mbusHdl, so the order of use is: a derived type sets the handle,
    /// callers configure and transfer, then Dispose releases it once.
    /// </summary>
    public abstract class MbusMasterFunctions : IDisposable
    {
        /// <summary>
        /// Called only from Dispose, which zeroes the handle afterwards, so it cannot run twice for
        /// the same handle through this class.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_destroyProtocol")]
        private extern static void mbusMaster_destroyProtocol(IntPtr mbusHdl);

        /// <summary>
        /// The coil and discrete entry points take one int per bit rather than a bool array; the
        /// public wrappers convert in both directions.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readCoils")]
        private extern static int mbusMaster_readCoils(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputDiscretes")]
        private extern static int mbusMaster_readInputDiscretes(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeCoil")]
        private extern static int mbusMaster_writeCoil(IntPtr mbusHdl, int slaveAddr, int bit, int bitVal);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_forceMultipleCoils")]
        private extern static int mbusMaster_forceMultipleCoils(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArr, int refCnt);

        /// <summary>
        /// Holding-register reads come in one entry point per element type; refCnt always receives
        /// a count of array elements chosen by the wrapper, never a byte length.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readMultipleRegisters")]
        private extern static int mbusMaster_readMultipleRegisters(IntPtr mbusHdl, int slaveAddr, int startRef, short[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readMultipleLongInts")]
        private extern static int mbusMaster_readMultipleLongInts(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readMultipleFloats")]
        private extern static int mbusMaster_readMultipleFloats(IntPtr mbusHdl, int slaveAddr, int startRef, float[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readHoldingRegistersI64")]
        private extern static int mbusMaster_readHoldingRegistersI64(IntPtr mbusHdl, int slaveAddr, int startRef, Int64[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readHoldingRegistersF64")]
        private extern static int mbusMaster_readHoldingRegistersF64(IntPtr mbusHdl, int slaveAddr, int startRef, Double[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputRegisters")]
        private extern static int mbusMaster_readInputRegisters(IntPtr mbusHdl, int slaveAddr, int startRef, short[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputLongInts")]
        private extern static int mbusMaster_readInputLongInts(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputFloats")]
        private extern static int mbusMaster_readInputFloats(IntPtr mbusHdl, int slaveAddr, int startRef, float[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputRegistersI64")]
        private extern static int mbusMaster_readInputRegistersI64(IntPtr mbusHdl, int slaveAddr, int startRef, Int64[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputRegistersF64")]
        private extern static int mbusMaster_readInputRegistersF64(IntPtr mbusHdl, int slaveAddr, int startRef, Double[] refArrPtr, int refCnt);

        /// <summary>
        /// The single-register write takes a short; the UInt16 wrapper reinterprets its value into
        /// this type before the call.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeSingleRegister")]
        private extern static int mbusMaster_writeSingleRegister(IntPtr mbusHdl, int slaveAddr, int reg, short regVal);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeMultipleRegisters")]
        private extern static int mbusMaster_writeMultipleRegisters(IntPtr mbusHdl, int slaveAddr, int startRef, short[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeMultipleLongInts")]
        private extern static int mbusMaster_writeMultipleLongInts(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeMultipleFloats")]
        private extern static int mbusMaster_writeMultipleFloats(IntPtr mbusHdl, int slaveAddr, int startRef, float[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeMultipleRegistersI64")]
        private extern static int mbusMaster_writeMultipleRegistersI64(IntPtr mbusHdl, int slaveAddr, int startRef, Int64[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeMultipleRegistersF64")]
        private extern static int mbusMaster_writeMultipleRegistersF64(IntPtr mbusHdl, int slaveAddr, int startRef, Double[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_maskWriteRegister")]
        private extern static int mbusMaster_maskWriteRegister(IntPtr mbusHdl, int slaveAddr, int reg, short andMask, short orMask);

        /// <summary>
        /// One call carries both a read buffer and a write buffer, each with its own start
        /// reference and count.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readWriteRegisters")]
        private extern static int mbusMaster_readWriteRegisters(IntPtr mbusHdl, int slaveAddr, int readRef, short[] readArr, int readCnt, int writeRef, short[] writeArr, int writeCnt);

        /// <summary>
        /// The Mod10000 entry points have no polymorphic wrapper and are reached only through the
        /// int-array methods further down.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readMultipleMod10000")]
        private extern static int mbusMaster_readMultipleMod10000(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readInputMod10000")]
        private extern static int mbusMaster_readInputMod10000(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeMultipleMod10000")]
        private extern static int mbusMaster_writeMultipleMod10000(IntPtr mbusHdl, int slaveAddr, int startRef, int[] refArrPtr, int refCnt);

        /// <summary>
        /// Takes an array of the private sequential struct, whose record fields point at unmanaged
        /// blocks the wrappers allocate.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readFileRecord")]
        private extern static int mbusMaster_readFileRecord(IntPtr mbusHdl, int slaveAddr, _FileSubRequest[] subReqArrPtr, int subReqCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_writeFileRecord")]
        private extern static int mbusMaster_writeFileRecord(IntPtr mbusHdl, int slaveAddr, _FileSubRequest[] subReqArrPtr, int subReqCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readExceptionStatus")]
        private extern static int mbusMaster_readExceptionStatus(IntPtr mbusHdl, int slaveAddr, out byte statusByte);

        /// <summary>
        /// The native side gets one length for both buffers, so echoArr must be at least as long as
        /// queryArr; returnQueryData sizes it that way.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_returnQueryData")]
        private extern static int mbusMaster_returnQueryData(IntPtr mbusHdl, int slaveAddr, byte[] queryArr, byte[] echoArr, int len);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_restartCommunicationsOption")]
        private extern static int mbusMaster_restartCommunicationsOption(IntPtr mbusHdl, int slaveAddr, int clearEventLog);

        /// <summary>
        /// objListPtr is an unmanaged block of the marshaled size of _DeviceIdObjectList that the
        /// native side fills.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_readDeviceIdentification")]
        private extern static int mbusMaster_readDeviceIdentification(IntPtr mbusHdl, int slaveAddr, int accessType, int objId, IntPtr objListPtr);

        /// <summary>
        /// The response buffer and responseLen come back together; customFunction trims the buffer
        /// to that length.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_customFunction")]
        private extern static int mbusMaster_customFunction(IntPtr mbusHdl, int slaveAddr, int functionCode, byte[] requestData, int requestLen, byte[] responseData, out int responseLen);

        /// <summary>
        /// Timeout, poll delay and retry count each have a get and set pair; the public properties
        /// route through these.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_setTimeout")]
        private extern static int mbusMaster_setTimeout(IntPtr mbusHdl, int timeOut);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_getTimeout")]
        private extern static int mbusMaster_getTimeout(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_setPollDelay")]
        private extern static int mbusMaster_setPollDelay(IntPtr mbusHdl, int pollDelay);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_getPollDelay")]
        private extern static int mbusMaster_getPollDelay(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_setRetryCnt")]
        private extern static int mbusMaster_setRetryCnt(IntPtr mbusHdl, int retryCnt);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_getRetryCnt")]
        private extern static int mbusMaster_getRetryCnt(IntPtr mbusHdl);

        /// <summary>
        /// Counters are read as int and reset by void calls with no result code.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_getTotalCounter")]
        private extern static int mbusMaster_getTotalCounter(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_resetTotalCounter")]
        private extern static void mbusMaster_resetTotalCounter(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_getSuccessCounter")]
        private extern static int mbusMaster_getSuccessCounter(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_resetSuccessCounter")]
        private extern static void mbusMaster_resetSuccessCounter(IntPtr mbusHdl);

        /// <summary>
        /// These configure settings for the whole handle and return nothing, unlike the per-slave
        /// variants below which return an int code.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureStandard32BitMode")]
        private extern static void mbusMaster_configureStandard32BitMode(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureEnron32BitMode")]
        private extern static void mbusMaster_configureEnron32BitMode(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureCountFromOne")]
        private extern static void mbusMaster_configureCountFromOne(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureCountFromZero")]
        private extern static void mbusMaster_configureCountFromZero(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureBigEndianInts")]
        private extern static void mbusMaster_configureBigEndianInts(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureSwappedFloats")]
        private extern static void mbusMaster_configureSwappedFloats(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureLittleEndianInts")]
        private extern static void mbusMaster_configureLittleEndianInts(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configureIeeeFloats")]
        private extern static void mbusMaster_configureIeeeFloats(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveStandard32BitMode")]
        private extern static int mbusMaster_configSlaveStandard32BitMode(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveEnron32BitMode")]
        private extern static int mbusMaster_configSlaveEnron32BitMode(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveCountFromOne")]
        private extern static int mbusMaster_configSlaveCountFromOne(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveCountFromZero")]
        private extern static int mbusMaster_configSlaveCountFromZero(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveBigEndianInts")]
        private extern static int mbusMaster_configSlaveBigEndianInts(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveSwappedFloats")]
        private extern static int mbusMaster_configSlaveSwappedFloats(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveLittleEndianInts")]
        private extern static int mbusMaster_configSlaveLittleEndianInts(IntPtr mbusHdl, int slaveAddr);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_configSlaveIeeeFloats")]
        private extern static int mbusMaster_configSlaveIeeeFloats(IntPtr mbusHdl, int slaveAddr);

        /// <summary>
        /// Returns an int that isOpen maps to a Boolean by comparing with exactly 1.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_isOpen")]
        private extern static int mbusMaster_isOpen(IntPtr mbusHdl);

        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_closeProtocol")]
        private extern static void mbusMaster_closeProtocol(IntPtr mbusHdl);

        /// <summary>
        /// Returns a pointer to an ANSI string that getPackageVersion converts.
        /// </summary>
        [DllImport("libmbusmaster", EntryPoint = "mbusMaster_getPackageVersion")]
        private extern static IntPtr mbusMaster_getPackageVersion();

        /// <summary>
        /// A static constructor runs once, before the first instance is created or any static
        /// member such as getPackageVersion is used, so DllImport.loadDll is always ordered ahead
        /// of every native call made through this class.
        /// </summary>
        static MbusMasterFunctions()
        {
            DllImport.loadDll();
        }


        /// <summary>
        /// Written only by the obsolete bigEndianInts setter and read by its getter;
        /// configureBigEndianInts and configureLittleEndianInts change native state without
        /// touching it.
        /// </summary>
        private Boolean fSwapInts = false;
        /// <summary>
        /// Same arrangement as fSwapInts, for the obsolete swappedFloats property and the two float
        /// configure methods.
        /// </summary>
        private Boolean fSwapFloats = false;
        /// <summary>
        /// Passed as the first argument of every native call; IntPtr.Zero marks it as absent or
        /// already destroyed, and Dispose relies on that.
        /// </summary>
        protected IntPtr mbusHdl;

        /// <summary>
        /// Each get and set goes straight to the native side, so the value is never cached; the
        /// setter discards setTimeout's result code.
        /// </summary>
        public int timeout
        {
            get { return getTimeout(); }
            set { setTimeout(value); }
        }

        /// <summary>
        /// Like timeout, backed by native get and set calls with the set result code dropped.
        /// </summary>
        public int pollDelay
        {
            get { return getPollDelay(); }
            set { setPollDelay(value); }
        }

        /// <summary>
        /// Like timeout, backed by native get and set calls with the set result code dropped.
        /// </summary>
        public int retryCnt
        {
            get { return getRetryCnt(); }
            set { setRetryCnt(value); }
        }

        [Obsolete("This property is obsolete. Use configureBigEndianInts instead.")]
        public Boolean bigEndianInts
        {
            // true selects big-endian ints and false selects little-endian ints; the flag is
            // stored first so the getter reports the last value set.
            set
            {
                fSwapInts = value;
                if (value)
                    configureBigEndianInts();
                else
                    configureLittleEndianInts();
            }
            get { return fSwapInts; }
        }

        [Obsolete("This property is obsolete. Use configureSwappedFloats instead.")]
        public Boolean swappedFloats
        {
            // true selects swapped floats and false selects IEEE floats, with the flag stored
            // before the native call.
            set
            {
                fSwapFloats = value;
                if (value)
                    configureSwappedFloats();
                else
                    configureIeeeFloats();
            }
            get { return fSwapFloats; }
        }

        /// <summary>
        /// Safe to call repeatedly in the sense that the zero check skips destruction after the
        /// first call; SuppressFinalize keeps the finalizer from running again once Dispose has
        /// been called.
        /// </summary>
        public void Dispose()
        {
            // Zeroing the handle right after destroying it makes a later Dispose, including the
            // one from the finalizer, do nothing.
            if (!mbusHdl.Equals(IntPtr.Zero))
            {
                mbusMaster_destroyProtocol(mbusHdl);
                mbusHdl = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// If callers never dispose, destruction happens here during finalization, at a time chosen
        /// by the garbage collector.
        /// </summary>
        ~MbusMasterFunctions()
        {
            Dispose();
        }

        /// <summary>
        /// Reads one coil per bitArr element into a zeroed int staging array, then maps each entry
        /// to true only when it equals exactly 1. The copy-back runs whatever ret is, and entries
        /// the native call leaves at zero become false.
        /// </summary>
        public int readCoils(int slaveAddr, int startRef, [In, Out] Boolean[] bitArr)
        {
            int[] tempArr = new int[bitArr.Length];
            int i;
            int ret;

            ret = mbusMaster_readCoils(mbusHdl, slaveAddr, startRef, tempArr, bitArr.Length);
            for (i = 0; i < bitArr.Length; i++)
                bitArr[i] = (tempArr[i] == 1);

            return ret;
        }

        /// <summary>
        /// numCoils is capped at bitArr.Length. Example: bitArr of 8 with numCoils 10 reads 8;
        /// numCoils 3 reads 3 and fills bitArr[0..2], leaving bitArr[3..7] unchanged. A zero or
        /// negative count reaches the native call as given and the copy loop writes nothing.
        /// </summary>
        public int readCoils(int slaveAddr, int startRef, [In, Out] Boolean[] bitArr, int numCoils)
        {
            int[] tempArr = new int[bitArr.Length];
            int i, ret, maxCoils;

            maxCoils = numCoils;
            if (maxCoils > bitArr.Length)
                maxCoils = bitArr.Length;

            ret = mbusMaster_readCoils(mbusHdl, slaveAddr, startRef, tempArr, maxCoils);
            for (i = 0; i < maxCoils; i++)
                bitArr[i] = (tempArr[i] == 1);

            return ret;
        }

        /// <summary>
        /// Same staging as readCoils, applied to discrete inputs: a full-length read and a
        /// copy-back where only exactly 1 maps to true.
        /// </summary>
        public int readInputDiscretes(int slaveAddr, int startRef, [In, Out] Boolean[] bitArr)
        {
            int[] tempArr = new int[bitArr.Length];
            int i;
            int ret;

            ret = mbusMaster_readInputDiscretes(mbusHdl, slaveAddr, startRef, tempArr, bitArr.Length);
            for (i = 0; i < bitArr.Length; i++)
                bitArr[i] = (tempArr[i] == 1);

            return ret;
        }

        /// <summary>
        /// numDiscretes is capped at the array length exactly as numCoils is in readCoils, and only
        /// that many elements are overwritten.
        /// </summary>
        public int readInputDiscretes(int slaveAddr, int startRef, [In, Out] Boolean[] bitArr, int numDiscretes)
        {
            int[] tempArr = new int[bitArr.Length];
            int i, ret, maxDiscretes;

            maxDiscretes = numDiscretes;
            if (maxDiscretes > bitArr.Length)
                maxDiscretes = bitArr.Length;

            ret = mbusMaster_readInputDiscretes(mbusHdl, slaveAddr, startRef, tempArr, maxDiscretes);
            for (i = 0; i < maxDiscretes; i++)
                bitArr[i] = (tempArr[i] == 1);

            return ret;
        }

        /// <summary>
        /// Maps the Boolean to 1 or 0, the form the native coil write takes.
        /// </summary>
        public int writeCoil(int slaveAddr, int bitAddr, Boolean bitVal)
        {
            int bitVal_int = 0;

            if (bitVal)
                bitVal_int = 1;
            else
                bitVal_int = 0;
            return mbusMaster_writeCoil(mbusHdl, slaveAddr, bitAddr, bitVal_int);
        }

        /// <summary>
        /// Converts the whole array to 0/1 ints and writes bitArr.Length coils starting at
        /// startRef.
        /// </summary>
        public int forceMultipleCoils(int slaveAddr, int startRef, Boolean[] bitArr)
        {
            int[] tempArr = new int[bitArr.Length];
            int i;

            for (i = 0; i < bitArr.Length; i++)
            {
                if (bitArr[i])
                    tempArr[i] = 1;
                else
                    tempArr[i] = 0;
            }

            return mbusMaster_forceMultipleCoils(mbusHdl, slaveAddr, startRef, tempArr, bitArr.Length);
        }

        /// <summary>
        /// Only the first maxCoils entries are converted and sent. Example: bitArr of 8 with
        /// numCoils 5 writes 5 coils; numCoils 20 is capped to 8.
        /// </summary>
        public int forceMultipleCoils(int slaveAddr, int startRef, Boolean[] bitArr, int numCoils)
        {
            int[] tempArr = new int[bitArr.Length];
            int i, maxCoils;

            maxCoils = numCoils;
            if (maxCoils > bitArr.Length)
                maxCoils = bitArr.Length;

            for (i = 0; i < maxCoils; i++)
            {
                if (bitArr[i])
                    tempArr[i] = 1;
                else
                    tempArr[i] = 0;
            }

            return mbusMaster_forceMultipleCoils(mbusHdl, slaveAddr, startRef, tempArr, maxCoils);
        }

        /// <summary>
        /// Uses the whole array, so the element count of regArr decides how many values are read.
        /// </summary>
        public int readMultipleRegisters(int slaveAddr, int startRef, [In, Out] Array regArr)
        {
            return readMultipleRegisters(slaveAddr, startRef, regArr, regArr.Length);
        }
        
        /// <summary>
        /// Throws ArgumentOutOfRangeException before any native call when numRegs exceeds the
        /// array; a smaller count fills only the first numRegs elements. The branch is chosen by
        /// the exact runtime array type, and UInt16, UInt32 and UInt64 arrays are cast through
        /// object to the signed array of the same size, which the runtime permits, so their bits
        /// pass unchanged. Any other type, such as byte[] or a multi-dimensional array, throws
        /// ArrayTypeMismatchException.
        /// </summary>
        public int readMultipleRegisters(int slaveAddr, int startRef, [In, Out] Array regArr, int numRegs)
        {
            if (numRegs > regArr.Length)
                throw new ArgumentOutOfRangeException();

            if (regArr.GetType() == typeof(Int16[]) || regArr.GetType() == typeof(UInt16[])) {
                return mbusMaster_readMultipleRegisters(mbusHdl, slaveAddr, startRef, (short[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Int32[]) || regArr.GetType() == typeof(UInt32[])) {
                return mbusMaster_readMultipleLongInts(mbusHdl, slaveAddr, startRef, (int[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(float[])) {
                return mbusMaster_readMultipleFloats(mbusHdl, slaveAddr, startRef, (float[]) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Int64[]) || regArr.GetType() == typeof(UInt64[])) {
                return mbusMaster_readHoldingRegistersI64(mbusHdl, slaveAddr, startRef, (Int64[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Double[])) {
                return mbusMaster_readHoldingRegistersF64(mbusHdl, slaveAddr, startRef, (Double[]) regArr, numRegs);
            } else {
                throw new ArrayTypeMismatchException();
            }
        }
        
        /// <summary>
        /// Uses the whole array, like readMultipleRegisters.
        /// </summary>
        public int readInputRegisters(int slaveAddr, int startRef, [In, Out] Array regArr)
        {
            return readInputRegisters(slaveAddr, startRef, regArr, regArr.Length);
        }
        
        /// <summary>
        /// Same checks and type dispatch as readMultipleRegisters, sent to the input-register entry
        /// points: numRegs above the length throws, and unsupported array types throw
        /// ArrayTypeMismatchException.
        /// </summary>
        public int readInputRegisters(int slaveAddr, int startRef, [In, Out] Array regArr, int numRegs)
        {
            if (numRegs > regArr.Length)
                throw new ArgumentOutOfRangeException();

            if (regArr.GetType() == typeof(Int16[]) || regArr.GetType() == typeof(UInt16[])) {
                return mbusMaster_readInputRegisters(mbusHdl, slaveAddr, startRef, (Int16[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Int32[]) || regArr.GetType() == typeof(UInt32[])) {
                return mbusMaster_readInputLongInts(mbusHdl, slaveAddr, startRef, (Int32[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(float[])) {
                return mbusMaster_readInputFloats(mbusHdl, slaveAddr, startRef, (float[]) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Int64[]) || regArr.GetType() == typeof(UInt64[])) {
                return mbusMaster_readInputRegistersI64(mbusHdl, slaveAddr, startRef, (Int64[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Double[])) {
                return mbusMaster_readInputRegistersF64(mbusHdl, slaveAddr, startRef, (Double[]) regArr, numRegs);
            } else {
                throw new ArrayTypeMismatchException();
            }
        }

        public int writeSingleRegister(int slaveAddr, int regAddr, Int16 regVal)
        {
            return mbusMaster_writeSingleRegister(mbusHdl, slaveAddr, regAddr, regVal);
        }

        /// <summary>
        /// The cast keeps the 16 bits under the default unchecked conversion, so 65535 goes out as
        /// -1 and 32768 as -32768.
        /// </summary>
        public int writeSingleRegister(int slaveAddr, int regAddr, UInt16 regVal)
        {
            return mbusMaster_writeSingleRegister(mbusHdl, slaveAddr, regAddr, (Int16)regVal);
        }

        /// <summary>
        /// Uses the whole array, so its element count decides how many values are written.
        /// </summary>
        public int writeMultipleRegisters(int slaveAddr, int startRef, Array regArr)
        {
            return writeMultipleRegisters(slaveAddr, startRef, regArr, regArr.Length);
        }
        
        /// <summary>
        /// Same length check and type dispatch as readMultipleRegisters, on the write entry points;
        /// with numRegs below the length, only the leading elements are sent.
        /// </summary>
        public int writeMultipleRegisters(int slaveAddr, int startRef, Array regArr, int numRegs)
        {
            if (numRegs > regArr.Length)
                throw new ArgumentOutOfRangeException();

            if (regArr.GetType() == typeof(Int16[]) || regArr.GetType() == typeof(UInt16[])) {
                return mbusMaster_writeMultipleRegisters(mbusHdl, slaveAddr, startRef, (short[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Int32[]) || regArr.GetType() == typeof(UInt32[])) {
                return mbusMaster_writeMultipleLongInts(mbusHdl, slaveAddr, startRef, (int[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(float[])) {
                return mbusMaster_writeMultipleFloats(mbusHdl, slaveAddr, startRef, (float[]) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Int64[]) || regArr.GetType() == typeof(UInt64[])) {
                return mbusMaster_writeMultipleRegistersI64(mbusHdl, slaveAddr, startRef, (Int64[])(object) regArr, numRegs);
            } else if (regArr.GetType() == typeof(Double[])) {
                return mbusMaster_writeMultipleRegistersF64(mbusHdl, slaveAddr, startRef, (Double[]) regArr, numRegs);
            } else {
                throw new ArrayTypeMismatchException();
            }
        }

        /// <summary>
        /// Both masks go to the native call unchanged; the UInt16 overloads elsewhere have no
        /// counterpart here, so callers pass signed values.
        /// </summary>
        public int maskWriteRegister(int slaveAddr, int regAddr, Int16 andMask, Int16 orMask)
        {
            return mbusMaster_maskWriteRegister(mbusHdl, slaveAddr, regAddr, andMask, orMask);
        }

        /// <summary>
        /// Read and write counts come from the two array lengths.
        /// </summary>
        public int readWriteRegisters(int slaveAddr, int readRef, [In, Out] Int16[] readArr, int writeRef, Int16[] writeArr)
        {
            return mbusMaster_readWriteRegisters(mbusHdl, slaveAddr, readRef, readArr, readArr.Length, writeRef, writeArr, writeArr.Length);
        }

        /// <summary>
        /// Either count above its array length throws before the call; smaller counts read into or
        /// send only the leading elements.
        /// </summary>
        public int readWriteRegisters(int slaveAddr, int readRef, [In, Out] Int16[] readArr, int readCnt, int writeRef, Int16[] writeArr, int writeCnt)
        {
            if (readCnt > readArr.Length)
                throw new ArgumentOutOfRangeException();
            if (writeCnt > writeArr.Length)
                throw new ArgumentOutOfRangeException();
            return mbusMaster_readWriteRegisters(mbusHdl, slaveAddr, readRef, readArr, readCnt, writeRef, writeArr, writeCnt);
        }

        /// <summary>
        /// Unlike the polymorphic method, these obsolete overloads take only int arrays.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method readMultipleRegisters instead.")]
        public int readMultipleLongInts(int slaveAddr, int startRef, [In, Out] int[] int32Arr)
        {
            return mbusMaster_readMultipleLongInts(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
        }

        /// <summary>
        /// A numRegs above the array length is clamped instead of throwing as the polymorphic
        /// method does. Example: int[4] with numRegs 6 reads 4 values.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method readMultipleRegisters instead.")]
        public int readMultipleLongInts(int slaveAddr, int startRef, [In, Out] int[] int32Arr, int numRegs)
        {
            if (numRegs > int32Arr.Length)
                return mbusMaster_readMultipleLongInts(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
            else
                return mbusMaster_readMultipleLongInts(mbusHdl, slaveAddr, startRef, int32Arr, numRegs);
        }

        [Obsolete("This method is obsolete. Use the polymorphic method readInputRegisters instead.")]
        public int readInputLongInts(int slaveAddr, int startRef, [In, Out] int[] int32Arr)
        {
            return mbusMaster_readInputLongInts(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length, the same as readMultipleLongInts.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method readInputRegisters instead.")]
        public int readInputLongInts(int slaveAddr, int startRef, [In, Out] int[] int32Arr, int numRegs)
        {
            if (numRegs > int32Arr.Length)
                return mbusMaster_readInputLongInts(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
            else
                return mbusMaster_readInputLongInts(mbusHdl, slaveAddr, startRef, int32Arr, numRegs);
        }

        [Obsolete("This method is obsolete. Use the polymorphic method writeMultipleRegisters instead.")]
        public int writeMultipleLongInts(int slaveAddr, int startRef, int[] int32Arr)
        {
            return mbusMaster_writeMultipleLongInts(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length instead of throwing.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method writeMultipleRegisters instead.")]
        public int writeMultipleLongInts(int slaveAddr, int startRef, int[] int32Arr, int numRegs)
        {
            if (numRegs > int32Arr.Length)
                return mbusMaster_writeMultipleLongInts(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
            else
                return mbusMaster_writeMultipleLongInts(mbusHdl, slaveAddr, startRef, int32Arr, numRegs);
        }

        [Obsolete("This method is obsolete. Use the polymorphic method readMultipleRegisters instead.")]
        public int readMultipleFloats(int slaveAddr, int startRef, [In, Out] float[] float32Arr)
        {
            return mbusMaster_readMultipleFloats(mbusHdl, slaveAddr, startRef, float32Arr, float32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length, sending the float array straight to the native call.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method readMultipleRegisters instead.")]
        public int readMultipleFloats(int slaveAddr, int startRef, [In, Out] float[] float32Arr, int numRegs)
        {
            if (numRegs > float32Arr.Length)
                return mbusMaster_readMultipleFloats(mbusHdl, slaveAddr, startRef, float32Arr, float32Arr.Length);
            else
                return mbusMaster_readMultipleFloats(mbusHdl, slaveAddr, startRef, float32Arr, numRegs);
        }

        [Obsolete("This method is obsolete. Use the polymorphic method readInputRegisters instead.")]
        public int readInputFloats(int slaveAddr, int startRef, [In, Out] float[] float32Arr)
        {
            return mbusMaster_readInputFloats(mbusHdl, slaveAddr, startRef, float32Arr, float32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length for input floats.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method readInputRegisters instead.")]
        public int readInputFloats(int slaveAddr, int startRef, [In, Out] float[] float32Arr, int numRegs)
        {
            if (numRegs > float32Arr.Length)
                return mbusMaster_readInputFloats(mbusHdl, slaveAddr, startRef, float32Arr, float32Arr.Length);
            else
                return mbusMaster_readInputFloats(mbusHdl, slaveAddr, startRef, float32Arr, numRegs);
        }

        [Obsolete("This method is obsolete. Use the polymorphic method writeMultipleRegisters instead.")]
        public int writeMultipleFloats(int slaveAddr, int startRef, float[] float32Arr)
        {
            return mbusMaster_writeMultipleFloats(mbusHdl, slaveAddr, startRef, float32Arr, float32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length for float writes.
        /// </summary>
        [Obsolete("This method is obsolete. Use the polymorphic method writeMultipleRegisters instead.")]
        public int writeMultipleFloats(int slaveAddr, int startRef, float[] float32Arr, int numRegs)
        {
            if (numRegs > float32Arr.Length)
                return mbusMaster_writeMultipleFloats(mbusHdl, slaveAddr, startRef, float32Arr, float32Arr.Length);
            else
                return mbusMaster_writeMultipleFloats(mbusHdl, slaveAddr, startRef, float32Arr, numRegs);
        }

        /// <summary>
        /// Passes the whole int array; these Mod10000 methods are the only route to their entry
        /// points.
        /// </summary>
        public int readMultipleMod10000(int slaveAddr, int startRef, [In, Out] int[] int32Arr)
        {
            return mbusMaster_readMultipleMod10000(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length, the same rule as the obsolete long-int methods.
        /// </summary>
        public int readMultipleMod10000(int slaveAddr, int startRef, [In, Out] int[] int32Arr, int numRegs)
        {
            if (numRegs > int32Arr.Length)
                return mbusMaster_readMultipleMod10000(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
            else
                return mbusMaster_readMultipleMod10000(mbusHdl, slaveAddr, startRef, int32Arr, numRegs);
        }

        public int readInputMod10000(int slaveAddr, int startRef, [In, Out] int[] int32Arr)
        {
            return mbusMaster_readInputMod10000(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length.
        /// </summary>
        public int readInputMod10000(int slaveAddr, int startRef, [In, Out] int[] int32Arr, int numRegs)
        {
            if (numRegs > int32Arr.Length)
                return mbusMaster_readInputMod10000(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
            else
                return mbusMaster_readInputMod10000(mbusHdl, slaveAddr, startRef, int32Arr, numRegs);
        }

        public int writeMultipleMod10000(int slaveAddr, int startRef, int[] int32Arr)
        {
            return mbusMaster_writeMultipleMod10000(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
        }

        /// <summary>
        /// Clamps numRegs to the array length; with a smaller count only the leading values are
        /// written.
        /// </summary>
        public int writeMultipleMod10000(int slaveAddr, int startRef, int[] int32Arr, int numRegs)
        {
            if (numRegs > int32Arr.Length)
                return mbusMaster_writeMultipleMod10000(mbusHdl, slaveAddr, startRef, int32Arr, int32Arr.Length);
            else
                return mbusMaster_writeMultipleMod10000(mbusHdl, slaveAddr, startRef, int32Arr, numRegs);
        }

        /// <summary>
        /// recordArr must be non-null, since its length sets both the unmanaged block size and the
        /// record count for the sub-request.
        /// </summary>
        public struct FileSubRequest
        {
            public int refType;
            public int fileNo;
            public int recordNo;
            public short[] recordArr;
        }
        
        /// <summary>
        /// The field order and types must match the native sub-request layout; recordArr points at
        /// a block this class allocates, and recordCnt carries the managed array length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct _FileSubRequest
        {
            internal int refType;
            internal int fileNo;
            internal int recordNo;
            internal IntPtr recordArr;
            internal int recordCnt;
        }

        /// <summary>
        /// Each sub-request gets an unmanaged block of 2 bytes per element. Example: two
        /// sub-requests with 3 and 5 registers get blocks of 6 and 10 bytes. After the call every
        /// block is copied back into its recordArr and then freed, whatever ret is.
        /// </summary>
        public int readFileRecord(int slaveAddr, [In, Out] FileSubRequest[] subReqArr)
        {
            int ret;
            _FileSubRequest[] subRequestArr = new _FileSubRequest[subReqArr.Length];

            for (int i = 0; i < subReqArr.Length; i++)
            {
                subRequestArr[i].refType = subReqArr[i].refType;
                subRequestArr[i].fileNo = subReqArr[i].fileNo;
                subRequestArr[i].recordNo = subReqArr[i].recordNo;
                subRequestArr[i].recordArr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(short)) * subReqArr[i].recordArr.Length);
                subRequestArr[i].recordCnt = subReqArr[i].recordArr.Length;
            }

            ret = mbusMaster_readFileRecord(mbusHdl, slaveAddr, subRequestArr, subRequestArr.Length);
            
            for (int i = 0; i < subReqArr.Length; i++)
            {
                Marshal.Copy(subRequestArr[i].recordArr, subReqArr[i].recordArr, 0, subReqArr[i].recordArr.Length);
                Marshal.FreeCoTaskMem(subRequestArr[i].recordArr);
            }

            return ret;
        }

        /// <summary>
        /// The caller's recordArr is placed in the request by reference, so the copy-back in
        /// readFileRecord writes straight into it.
        /// </summary>
        public int readFileRecord(int slaveAddr, int refType, int fileNo, int recordNo, [In, Out] Int16[] recordArr)
        {
            FileSubRequest[] subRequestArr = new FileSubRequest[1];
            subRequestArr[0].refType = refType;
            subRequestArr[0].fileNo = fileNo;
            subRequestArr[0].recordNo = recordNo;
            subRequestArr[0].recordArr = recordArr;

            return readFileRecord(slaveAddr, subRequestArr);
        }

        /// <summary>
        /// Unlike the read, each block is filled from the caller's recordArr before the call;
        /// afterwards the blocks are only freed and nothing is copied back.
        /// </summary>
        public int writeFileRecord(int slaveAddr, FileSubRequest[] subReqArr)
        {
            int ret;
            _FileSubRequest[] subRequestArr = new _FileSubRequest[subReqArr.Length];

            for (int i = 0; i < subReqArr.Length; i++)
            {
                subRequestArr[i].refType = subReqArr[i].refType;
                subRequestArr[i].fileNo = subReqArr[i].fileNo;
                subRequestArr[i].recordNo = subReqArr[i].recordNo;
                subRequestArr[i].recordArr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(short)) * subReqArr[i].recordArr.Length);
                Marshal.Copy(subReqArr[i].recordArr, 0, subRequestArr[i].recordArr, subReqArr[i].recordArr.Length);
                subRequestArr[i].recordCnt = subReqArr[i].recordArr.Length;
            }

            ret = mbusMaster_writeFileRecord(mbusHdl, slaveAddr, subRequestArr, subRequestArr.Length);

            for (int i = 0; i < subReqArr.Length; i++)
                Marshal.FreeCoTaskMem(subRequestArr[i].recordArr);

            return ret;
        }

        /// <summary>
        /// Wraps one sub-request and forwards it to the array overload.
        /// </summary>
        public int writeFileRecord(int slaveAddr, int refType, int fileNo, int recordNo, Int16[] recordArr)
        {
            FileSubRequest[] subRequestArr = new FileSubRequest[1];
            subRequestArr[0].refType = refType;
            subRequestArr[0].fileNo = fileNo;
            subRequestArr[0].recordNo = recordNo;
            subRequestArr[0].recordArr = recordArr;

            return writeFileRecord(slaveAddr, subRequestArr);
        }

        /// <summary>
        /// The status byte comes straight from the native out parameter.
        /// </summary>
        public int readExceptionStatus(int slaveAddr, out byte statusByte)
        {
            return mbusMaster_readExceptionStatus(mbusHdl, slaveAddr, out statusByte);
        }

        public int returnQueryData(int slaveAddr, byte[] queryArr, out byte[] echoArr)
        {
            int ret;
            // Sized to the query, since the native call uses one length for both buffers.
            echoArr = new byte[queryArr.Length];

            ret = mbusMaster_returnQueryData(mbusHdl, slaveAddr, queryArr, echoArr, queryArr.Length);

            switch (ret)
            {
                // Success or an invalid reply (an echo that differs from the query) keeps the echo
                // buffer as filled. Any other code replaces it with an empty array, so callers
                // never see a partly written echo on those codes.
                case BusProtocolErrors.FTALK_SUCCESS:
                    break;

                case BusProtocolErrors.FTALK_INVALID_REPLY_ERROR:
                    break;

                default:
                    echoArr = new byte[0];
                    break;
            }
            
            return ret;
        }

        /// <summary>
        /// clearEventLog is passed as an int, unchanged.
        /// </summary>
        public int restartCommunicationsOption(int slaveAddr, int clearEventLog)
        {
            return mbusMaster_restartCommunicationsOption(mbusHdl, slaveAddr, clearEventLog);
        }

        /// <summary>
        /// A class with sequential layout, so PtrToStructure can create an instance and then copy
        /// all five fields in order from the unmanaged block. Adding, removing or reordering fields
        /// changes what is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class _DeviceIdObjectList
        {
            /// <summary>
            /// The count as filled from the unmanaged block and returned by getCount.
            /// </summary>
            private int cnt;
            
			/// <summary>
			/// Each element is one native byte, so the index arithmetic in getNext counts bytes.
			/// The size must match the native list layout, and so must the order of the fields
			/// around it.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 369)]
            private byte[] buffer;
            
            /// <summary>
            /// Nonzero means the device reports more objects; moreToFollow turns it into a Boolean.
            /// </summary>
            private int moreFollowsFlag;
            /// <summary>
            /// Used by getNext as the id to return once the records run out.
            /// </summary>
            private int nextObjId;
            /// <summary>
            /// Byte offset of the next record in buffer; getNext advances it past each record it
            /// reads.
            /// </summary>
            private uint index;

            /// <summary>
            /// PtrToStructure copies the block over every field after construction, so this value
            /// does not outlast that copy.
            /// </summary>
            internal _DeviceIdObjectList()
            {
                nextObjId = -1;
            }

            internal int getCount()
            {
                return cnt;
            }

            internal Boolean moreToFollow()
            {
                return (moreFollowsFlag != 0);
            }

            /// <summary>
            /// Reads one record at index laid out as an id byte, a length byte, that many data
            /// bytes each widened to a char, and one more byte that is skipped. Example: bytes 1,
            /// 3, 'A', 'B', 'C', x at index 0 give id 1 and "ABC" and leave index at 6. A zero
            /// length byte at index + 1 ends the list and returns nextObjId with null data. Reading
            /// past the 369-byte buffer throws IndexOutOfRangeException.
            /// </summary>
            internal Boolean getNext(out int id, out string data)
            {
                StringBuilder dataBuild = new StringBuilder();
                unchecked
                {
                    if (buffer[index + 1] != 0)
                    {
                        id = buffer[index++];
                        uint objLen = buffer[index++];
                        for (int i = 0; i < objLen; i++)
                            dataBuild.Append((char)buffer[index++]);
                        index++;

                        data = dataBuild.ToString();
                        return true;
                    }
                    else
                    {
                        id = this.nextObjId;
                        data = null;
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// The public id and string pair produced for each record that getNext returns.
        /// </summary>
        public class DeviceIdObject
        {
            public int id;
            public string data;

            internal DeviceIdObject(int id, string data)
            {
                this.id = id;
                this.data = data;
            }
        }

        /// <summary>
        /// objId goes in as the first object to request. On return it is the id to ask for next, or
        /// -1 when the device reports nothing more follows or the call fails, which also leaves
        /// objArr empty. The loop overwrites it with each
        /// object's id as well, so its input value is lost even on an early return.
        /// </summary>
        public int readDeviceIdentification(int slaveAddr, int accessType, ref int objId, out DeviceIdObject[] objArr)
        {
            int ret;
            unchecked
            {
                // Sized from the marshaled layout so that the native call and PtrToStructure agree
                // on the block size.
                IntPtr objectIdListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(_DeviceIdObjectList)));
                ret = mbusMaster_readDeviceIdentification(mbusHdl, slaveAddr, accessType, objId, objectIdListPtr);
                // The copy is made before ret is checked; on failure the loop below never reads
                // it.
                _DeviceIdObjectList objectIdList = (_DeviceIdObjectList)Marshal.PtrToStructure(objectIdListPtr, typeof(_DeviceIdObjectList));
                string data;

                List<DeviceIdObject> objects = new List<DeviceIdObject>();
                // A failed call need not fill the block, so it is read only on success.
                while (ret == 0 && objectIdList.getNext(out objId, out data))
                    objects.Add(new DeviceIdObject(objId, data));
                
                // The next id from the list is kept only when the device signals more objects.
                // Otherwise, or when the call failed, -1 tells the caller to stop paging.
                if (ret != 0 || !objectIdList.moreToFollow())
                    objId = -1;

                objArr = objects.ToArray();

                // By this point every string has been copied into managed objects, so the
                // unmanaged block can be freed.
                Marshal.FreeHGlobal(objectIdListPtr);
            }
            return ret;
        }

        /// <summary>
        /// responseData's length on entry is the buffer capacity given to the native call. Because
        /// the parameter is ref, the caller's variable may end up pointing at a new, shorter array
        /// while other references keep the original buffer.
        /// </summary>
        public int customFunction(int slaveAddr, int functionCode, byte[] requestData, ref byte[] responseData)
        {
            int responseLen = responseData.Length;
            int ret = mbusMaster_customFunction(mbusHdl, slaveAddr, functionCode, requestData, requestData.Length, responseData, out responseLen);

            // If Response length is smaller than allocated buffer, shrink the buffer to match response length
            if (responseLen != responseData.Length)
            {
                // Example: a 256-byte buffer with responseLen 10 becomes a 10-byte array. A
                // responseLen above the buffer length makes Array.Copy throw ArgumentException,
                // and a negative one makes the allocation throw OverflowException.
                byte[] tmp = new byte[responseLen];
                Array.Copy(responseData, tmp, responseLen);
                responseData = tmp;
            }

            return ret;
        }

        /// <summary>
        /// Returns the native result code; the timeout property setter discards it.
        /// </summary>
        public int setTimeout(int timeOut)
        {
            return mbusMaster_setTimeout(mbusHdl, timeOut);
        }

        /// <summary>
        /// Reads the value from the native side each time; nothing is cached here.
        /// </summary>
        public int getTimeout()
        {
            return mbusMaster_getTimeout(mbusHdl);
        }

        /// <summary>
        /// Returns the native result code; the pollDelay property setter discards it.
        /// </summary>
        public int setPollDelay(int pollDelay)
        {
            return mbusMaster_setPollDelay(mbusHdl, pollDelay);
        }

        public int getPollDelay()
        {
            return mbusMaster_getPollDelay(mbusHdl);
        }

        /// <summary>
        /// Returns the native result code; the retryCnt property setter discards it.
        /// </summary>
        public int setRetryCnt(int retryCnt)
        {
            return mbusMaster_setRetryCnt(mbusHdl, retryCnt);
        }

        public int getRetryCnt()
        {
            return mbusMaster_getRetryCnt(mbusHdl);
        }

        /// <summary>
        /// The total and success counters are read from and reset on the native side; this class
        /// keeps no copy.
        /// </summary>
        public int getTotalCounter()
        {
            return mbusMaster_getTotalCounter(mbusHdl);
        }

        public void resetTotalCounter()
        {
            mbusMaster_resetTotalCounter(mbusHdl);
        }

        public int getSuccessCounter()
        {
            return mbusMaster_getSuccessCounter(mbusHdl);
        }

        public void resetSuccessCounter()
        {
            mbusMaster_resetSuccessCounter(mbusHdl);
        }

        /// <summary>
        /// The configure overloads without slaveAddr apply to the whole handle and return no code.
        /// </summary>
        public void configureStandard32BitMode()
        {
            mbusMaster_configureStandard32BitMode(mbusHdl);
        }

        public void configureEnron32BitMode()
        {
            mbusMaster_configureEnron32BitMode(mbusHdl);
        }

        public void configureCountFromOne()
        {
            mbusMaster_configureCountFromOne(mbusHdl);
        }

        public void configureCountFromZero()
        {
            mbusMaster_configureCountFromZero(mbusHdl);
        }

        /// <summary>
        /// Also reached through the obsolete bigEndianInts setter when it is given true.
        /// </summary>
        public void configureBigEndianInts()
        {
            mbusMaster_configureBigEndianInts(mbusHdl);
        }

        /// <summary>
        /// Also reached through the obsolete swappedFloats setter when it is given true.
        /// </summary>
        public void configureSwappedFloats()
        {
            mbusMaster_configureSwappedFloats(mbusHdl);
        }

        public void configureLittleEndianInts()
        {
            mbusMaster_configureLittleEndianInts(mbusHdl);
        }

        public void configureIeeeFloats()
        {
            mbusMaster_configureIeeeFloats(mbusHdl);
        }

        /// <summary>
        /// The overloads that take slaveAddr target a single slave and return the native result
        /// code.
        /// </summary>
        public int configureStandard32BitMode(int slaveAddr)
        {
            return mbusMaster_configSlaveStandard32BitMode(mbusHdl, slaveAddr);
        }

        public int configureEnron32BitMode(int slaveAddr)
        {
            return mbusMaster_configSlaveEnron32BitMode(mbusHdl, slaveAddr);
        }

        public int configureCountFromOne(int slaveAddr)
        {
            return mbusMaster_configSlaveCountFromOne(mbusHdl, slaveAddr);
        }

        public int configureCountFromZero(int slaveAddr)
        {
            return mbusMaster_configSlaveCountFromZero(mbusHdl, slaveAddr);
        }

        public int configureBigEndianInts(int slaveAddr)
        {
            return mbusMaster_configSlaveBigEndianInts(mbusHdl, slaveAddr);
        }

        public int configureSwappedFloats(int slaveAddr)
        {
            return mbusMaster_configSlaveSwappedFloats(mbusHdl, slaveAddr);
        }

        public int configureLittleEndianInts(int slaveAddr)
        {
            return mbusMaster_configSlaveLittleEndianInts(mbusHdl, slaveAddr);
        }

        public int configureIeeeFloats(int slaveAddr)
        {
            return mbusMaster_configSlaveIeeeFloats(mbusHdl, slaveAddr);
        }

        /// <summary>
        /// Only a native result of exactly 1 counts as open; any other value gives false.
        /// </summary>
        public Boolean isOpen()
        {
            return (mbusMaster_isOpen(mbusHdl) == 1);
        }

        /// <summary>
        /// mbusHdl is left unchanged, so a later Dispose still destroys the handle.
        /// </summary>
        public void closeProtocol()
        {
            mbusMaster_closeProtocol(mbusHdl);
        }

        /// <summary>
        /// Static, so calling it also triggers the static constructor; PtrToStringAnsi returns null
        /// when the native pointer is zero.
        /// </summary>
        public static string getPackageVersion()
        {
            return Marshal.PtrToStringAnsi(mbusMaster_getPackageVersion());
        }
    }
}
