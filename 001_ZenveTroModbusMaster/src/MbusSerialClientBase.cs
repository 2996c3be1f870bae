using System;
using System.Runtime.InteropServices;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// Base class for implementing a serial Modbus client (master).
    /// </summary>
    public abstract class MbusSerialClientBase : MbusMasterFunctions
    {
        // Constants describing different databits, stopbits and parity settings
        public const int SER_DATABITS_7 = 7;
        /// <summary>
        /// Data-bit, stop-bit and parity values are passed unchanged to the native open call, so
        /// these numbers must match what the native library expects.
        /// </summary>
        public const int SER_DATABITS_8 = 8;

        public const int SER_STOPBITS_1 = 1;
        public const int SER_STOPBITS_2 = 2;

        /// <summary>
        /// Parity is an integer code rather than an enum, and the property setter accepts any value
        /// without checking it.
        /// </summary>
        public const int SER_PARITY_NONE = 0;
        public const int SER_PARITY_ODD = 1;
        public const int SER_PARITY_EVEN = 2;

        /// <summary>
        /// Specifies which serial port was selected.
        /// </summary>
        public String portName
        {
            get { return fPortName; }
            set { fPortName = value; }
        }
        /// <summary>
        /// The defaults below apply when openProtocol() is called without arguments and no property
        /// has been set.
        /// </summary>
        private String fPortName = "COM1";

        /// <summary>
        /// Specifies the baud rate setting of the serial port.
        /// </summary>
        public int baudRate
        {
            get { return fBaudRate; }
            set { fBaudRate = value; }
        }
        private int fBaudRate = 19200;

        /// <summary>
        /// Specifies the data bits setting of the serial port.
        /// </summary>
        public int dataBits
        {
            get { return fDataBits; }
            set { fDataBits = value; }
        }
        private int fDataBits = SER_DATABITS_8;

        /// <summary>
        /// Specifies the stop bits setting of the serial port.
        /// </summary>
        public int stopBits
        {
            get { return fStopBits; }
            set { fStopBits = value; }
        }
        private int fStopBits = SER_STOPBITS_1;

        /// <summary>
        /// Specifies the parity setting of the serial port.
        /// </summary>
        public int parity
        {
            get { return fParity; }
            set { fParity = value; }
        }
        /// <summary>
        /// Even parity is the default, so a device configured for no parity must have this property
        /// changed before opening.
        /// </summary>
        private int fParity = SER_PARITY_EVEN;

        /// <summary>
        /// Ansi marshalling converts the port name to a narrow C string for the native open call.
        /// </summary>
        [DllImport("libmbusmaster", CharSet = CharSet.Ansi)]
        private static extern int mbusMaster_openSerialProtocol(IntPtr mbusHdl, 
            String portName, 
            int baudRate,  
            int dataBits,            
            int stopBits,            
            int parity);

        /// <summary>
        /// Opens a serial port for communication with the slave/server device. 
        /// Parameters must be set via the corresponding properties
        /// of MbusSerialClientBase instance before. Use this method if you have 
        /// instantiated MbusSerialClientBase derived objects.
        /// </summary>
        /// <returns>0 = open port successfully, <0 = internal error</returns>
        public int openProtocol()
        {
            // Settings are read only at open time, so changing a property afterwards has no effect
            // until the port is opened again.
            return mbusMaster_openSerialProtocol(mbusHdl,
                fPortName,
                fBaudRate, 
                fDataBits,
                fStopBits, 
                fParity);
        }

        /// <summary>
        /// Opens a serial port for communication with the slave/server device. 
        /// The given settings are stored in the corresponding properties.
        /// </summary>
        /// <param name="portName">serial port name, e.g COM1, COM2,..</param>
        /// <param name="baudRate">baud rate such as 9600 or 19200</param>
        /// <param name="dataBits">data bits settings, use constants SER_DATABITS_7, SER_DATABITS_8</param>
        /// <param name="stopBits">stop bits, use constants SER_STOPBITS_1, SER_STOPBITS_2</param>
        /// <param name="parity">parity setting, use constants SER_PARITY_*</param>
        /// <returns>0 = open port successfully, <0 = internal error</returns>
        public int openProtocol(String portName,
                int baudRate,
                int dataBits,
                int stopBits,
                int parity)
        {
            // Settings are stored before the native call and stay stored even when opening fails.
            fPortName = portName;
            fBaudRate = baudRate;
            fDataBits = dataBits;
            fStopBits = stopBits;
            fParity = parity;

            return mbusMaster_openSerialProtocol(mbusHdl,
                fPortName,
                fBaudRate,
                fDataBits,
                fStopBits,
                fParity);
        }

        [DllImport("libmbusmaster")]
        private static extern int mbusMaster_enableRs485Mode(IntPtr mbusHdl, int rtsDelay);

        /// <summary>
        /// Enables RS485 mode using the given RTS delay.
        /// </summary>
        /// <param name="rtsDelay">RTS delay</param>
        /// <returns>0 = configuration successfully, <0 = internal error</returns>
        public int enableRs485Mode(int rtsDelay)
        {
            // The RTS delay is passed through unchecked, and its unit is whatever the native
            // library defines.
            return mbusMaster_enableRs485Mode(mbusHdl, rtsDelay);
        }     
    }

}
