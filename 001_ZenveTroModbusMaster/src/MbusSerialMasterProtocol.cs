using System;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// [Obsolete("Use MbusSerialClientBase instead.")]
    /// </summary>
    [Obsolete("This class has been renamed. Use MbusSerialClientBase instead.")]
    public abstract class MbusSerialMasterProtocol
    {
        // Constants describing different databits, stopbits and parity settings
        public const int SER_DATABITS_7 = 7;
        /// <summary>
        /// These duplicate the MbusSerialClientBase constants and must keep the same values so
        /// older callers build the same settings.
        /// </summary>
        public const int SER_DATABITS_8 = 8;

        public const int SER_STOPBITS_1 = 1;
        public const int SER_STOPBITS_2 = 2;

        public const int SER_PARITY_NONE = 0;
        public const int SER_PARITY_ODD = 1;
        public const int SER_PARITY_EVEN = 2;
    }
}
