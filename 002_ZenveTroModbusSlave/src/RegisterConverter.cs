using System;
using System.Text;

namespace ZenveTro.Modbus.Slave {
    /// <summary>
    /// This class contains methods for converting Modbus register array data to and from primitive
    /// C# data types.
    /// </summary>
    public class RegisterConverter {

        #region 16 BIT Conversions

        /// <summary>
        /// Converts an unsigned short value to its 16 Bit short value.
        /// </summary>
        /// <param name="ushortVal">the unsigned short value to convert to a holding register</param>
        /// <returns>the value converted to a short</returns>
        public static short ToInt16(ushort ushortVal) {
            // Reinterprets the bits without range checks, so 65535 becomes -1 and 32768 becomes
            // -32768.
            return (short)ushortVal;
        }
        #endregion

        #region 32 BIT Conversions
        
        /// <summary>
        /// converts a 32 bit C# integer to an array of two 16 bit registers
        /// </summary>
        /// <param name="intVal">The int value to convert</param>
        /// <returns>the array of two holding registers</returns>
        public static short[] ToInt16(int intVal) {
            // Register order is low word first; 0x12345678 gives [0]=0x5678 and [1]=0x1234.
            short[] regArr = new short[2];
            
            regArr[0] = (short)(intVal & 0xffff);       // [0]   Low part
            // The shift is arithmetic, but the mask removes the sign bits, so -1 gives [1]=0xFFFF
            // read as -1.
            regArr[1] = (short)((intVal >> 16) & 0xffff); // [1] High part
            return regArr;
        }
        
        /// <summary>
        /// converts a 32 bit C# unsigned integer to an array of two 16 bit registers
        /// </summary>
        /// <param name="intVal">The unsigned int value to convert</param>
        /// <returns>the array of two holding registers</returns>
        public static short[] ToInt16(uint intVal) {
            short[] regArr = new short[2];
            
            regArr[0] = (short)(intVal & 0xffff);       // [0]   Low part
            regArr[1] = (short)((intVal >> 16) & 0xffff); // [1] High part
            return regArr;
        }

        /// <summary>
        /// converts a 32 bit C# float to an array of two 16 bit registers
        /// </summary>
        /// <param name="floatVal">The float value to convert</param>
        /// <returns>the array of two holding registers</returns>
        public static short[] ToInt16(float floatVal) {
            short[] regArr = new short[2];
            
            // BitConverter follows machine byte order, so the low word matches the integer
            // overloads only on little-endian hosts.
            byte[] bytes = BitConverter.GetBytes(floatVal);
            regArr[0] = BitConverter.ToInt16(bytes, 0);
            regArr[1] = BitConverter.ToInt16(bytes, 2);
            return regArr;
        }

        /// <summary>
        /// converts a 32 bit C# signed integer to two holding registers.
        /// </summary>
        /// <param name="intVal">the C# integer to convert</param>
        /// <param name="regArr">target register array for conversion</param>
        /// <param name="startIndex">register starting index</param>
        public static void ToInt16(int intVal, short[] regArr, int startIndex) {
            // startIndex+1 must be inside the array, or an IndexOutOfRangeException is thrown
            // after the low word has already been written.
            regArr[startIndex] = (short)(intVal & 0xffff); // Low part
            regArr[startIndex + 1] = (short)((intVal >> 16) & 0xffff); // High part
        }

        /// <summary>
        /// converts a 32 bit C# unsigned integer to two holding registers.
        /// </summary>
        /// <param name="intVal">the C# integer to convert</param>
        /// <param name="regArr">target register array for conversion</param>
        /// <param name="startIndex">register starting index</param>
        public static void ToInt16(uint intVal, short[] regArr, int startIndex) {
            regArr[startIndex] = (short)(intVal & 0xffff); // Low part
            regArr[startIndex + 1] = (short)((intVal >> 16) & 0xffff); // High part
        }

        /// <summary>
        /// converts a 32 bit C# singed float to two holding registers.
        /// The first registers is the low part of the float value,
        /// the following register contains the high part of the float value
        /// </summary>
        /// <param name="floatVal">the C# float to convert</param>
        /// <param name="regArr">target register array for conversion</param>
        /// <param name="startIndex">register starting index</param>
        public static void ToInt16(float floatVal, short[] regArr, int startIndex) {
            // Both registers come from the float's IEEE bits; 1.0f (0x3F800000) gives low 0x0000
            // and high 0x3F80.
            byte[] bytes = BitConverter.GetBytes(floatVal);
            regArr[startIndex] = BitConverter.ToInt16(bytes, 0);
            regArr[startIndex + 1] = BitConverter.ToInt16(bytes, 2);
        }
        
        /// <summary>
        /// This method takes the short argument (16 bit value) and changes it 
        /// into an unsigned short.
        /// </summary>
        /// <param name="ushortVal">short number to convert</param>
        public static ushort ToUInt16(short ushortVal) {
            return (ushort)ushortVal;
        }

        /// <summary>
        /// This method takes the argument  and changes it 
        /// into an unsigned short.
        /// </summary>
        /// <param name="regArr">register array containing the data</param>
        /// <param name="startIndex">index of the register</param>
        /// <returns>converted unsigned short value</returns>
        public static ushort ToUInt16(short[] regArr, int startIndex) {
            // The short is reinterpreted as unsigned; -1 gives 65535.
            return (ushort)regArr[startIndex];
        }

        /// <summary>
        /// converts two Holding registers to a 32 bit C# signed integer.
        /// </summary>
        /// <param name="regArr">register array to convert</param>
        /// <returns>converted signed integer value</returns>
        public static int ToInt32(short[] regArr) {
            return ToInt32(regArr, 0);
        }
        
        /// <summary>
        /// converts two Holding registers to a 32 bit C# signed integer.
        /// </summary>
        /// <param name="regArr">register array to convert</param>
        /// <param name="startIndex">array starting index</param>
        /// <returns>converted signed integer value</returns>
        public static int ToInt32(short[] regArr, int startIndex) {
            // The low register is masked to stop sign extension; the high register shifts its sign
            // into bit 31. [0]=-1 and [1]=0 give 65535.
            return (regArr[startIndex] & 0xffff) |  ((regArr[startIndex + 1] << 16));
        }

        /// <summary>
        /// converts two Holding registers to a 32 bit C# unsigned integer.
        /// </summary>
        /// <param name="regArr">register array to convert</param>
        /// <returns>converted unsigned integer value</returns>
        public static uint ToUInt32(short[] regArr) {
            return ToUInt32(regArr, 0);
        }
        
        /// <summary>
        /// converts two Holding registers to a 32 bit C# unsigned integer.
        /// </summary>
        /// <param name="regArr">register array to convert</param>
        /// <param name="startIndex">array starting index</param>
        /// <returns>converted unsigned integer value</returns>
        public static uint ToUInt32(short[] regArr, int startIndex) {
            // Same bit pattern as ToInt32, cast to unsigned; [0]=0 and [1]=-1 give 0xFFFF0000.
            return (uint)((regArr[startIndex] & 0xffff) |  ((regArr[startIndex + 1] << 16)));
        }
        
        /// <summary>
        /// converts two Holding registers to a 32 bit C# signed float
        /// </summary>
        /// <param name="regArr">register array to convert</param>
        /// <returns>converted float value</returns>
        public static float ToSingle(short[] regArr) {
            return ToSingle(regArr, 0);
        }
        
        /// <summary>
        /// converts two Holding registers to a 32 bit C# signed float
        /// </summary>
        /// <param name="regArr">register array to convert</param>
        /// <param name="startIndex">array starting index</param>
        /// <returns>converted float value</returns>
        public static float ToSingle(short[] regArr, int startIndex) {
            // The combined int is turned back into bytes in machine order, which mirrors the
            // float-to-register overloads.
            return BitConverter.ToSingle(BitConverter.GetBytes(((regArr[startIndex] & 0xffff) | 
                                         ((regArr[startIndex + 1] << 16)))), 0);
        }
        #endregion

        #region String Conversions

        /// <summary>
        /// converts a string (ASCII only characters allowed) to an array of 16bit registers
        /// that can carry the ASCII characters in their low bytes. Using this converter
        /// ensures that PLC may access the string using mod bus master protocol.
        /// CAUTION: Modbus accesses are limited to 125 registers. So although in reality
        /// space exists in the PLC, you cannot access more than 125 registers with
        /// one command.
        /// </summary>
        /// <param name="s">source string</param>
        /// <param name="wordLimit">number of registers to convert (each carrying an ASCII character)
        /// max. is 125
        /// CAUTION: If string length is larger than this conversion limit, the subsequent string characters
        /// are ignored !</param>
        /// <param name="fill">if false: only string length registers are delivered,
        /// if true: string is filled to fit given words limit. At least the string length registers are
        /// filled with the string's characters. The remaining 
        /// registers are filled with 0 (\0 character/end of string).
        /// </param>
        /// <returns>converted array of registers</returns> 
        public static short[] ToInt16(string s, int wordLimit, bool fill) {
            int wordCnt;
            int charCnt;
            
            // The byte count is taken from the ASCII encoding; characters outside ASCII become one
            // replacement byte each.
            charCnt = Encoding.ASCII.GetByteCount(s);
            // trim of ascii string is limited to 125 registers maximum
            if (wordLimit > 125) {
                // The cap is 125 registers, which is the largest register count one Modbus access
                // can move.
                wordLimit = 125;
            }
            // calculate required words for string storage + trim off unused caracters to save space
            if ((charCnt % 2) == 0) {
                // Two characters are packed into each register; an odd count needs one more
                // register, so 5 characters take 3.
                wordCnt = charCnt / 2;
            }
            else {
                wordCnt = (charCnt + 1) / 2;
            }
            // Characters beyond the limit are dropped; "HELLO" with a limit of 2 gives "HELL".
            if (wordCnt >wordLimit) {
                wordCnt = wordLimit;    // max transfer n registers
            }
            // fill on request => ignore string length, just fill requested registers
            // (limit for this is Modbus packet size of 125 registers)
            if (fill) {
                wordCnt = wordLimit;
            }

            // convert string to register array
            short []sStrArr = new short[wordCnt];
            // The copy fills registers in machine byte order, so on a little-endian host the first
            // character goes in the low byte.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(s), 0, sStrArr, 0, Math.Min(charCnt, wordCnt * 2));
            return sStrArr;
        }
        #endregion
        
        #region Bit conversions
        /// <summary>
        /// byte array to array of bool (expanding bits of byte array members)
        /// </summary>
        /// <param name="byteArr">Array of bytes to convert to binary</param>
        /// <returns>array of bits containing the individual bits of each byte</returns>
        public static bool[] ToBits(byte[] byteArr) {
            // Bit i of the result is bit i%8 of byte i/8, least significant bit first; 0x05 gives
            // true,false,true,false...
            bool[] bitArr = new bool[byteArr.Length * 8];

            for (int i = 0;  i < bitArr.Length; i ++) {
                int ii = i % 8;
                bitArr[i] = ((byteArr[(i - ii) / 8] >> ii) & 0x01) == 1;
            }
            return bitArr;
        }
        
        /// <summary>
        /// sbyte array to bool array (expanding bits of sbyte array members)
        /// </summary>
        /// <param name="byteArr">Array of sbytes to convert to binary</param>
        /// <returns>array of bits containing the individual bits of each byte</returns>
        public static bool[] ToBits(sbyte[] byteArr) {
            // The cast through object reinterprets the sbyte array as a byte array with no copy;
            // negative values keep their bit pattern.
            return ToBits((byte[])(object)byteArr);
        }

        /// <summary>
        /// expands a byte into a bool array containing the 8 bits from the byte
        /// </summary>
        /// <param name="byteVal">value to expand</param>
        /// <returns>8 expanded boolean bits containing bit values from the byte</returns>
        public static bool[] ToBits(byte byteVal) {
            return ToBits(new byte[] { byteVal });
        }

        /// <summary>
        /// expands a sbyte into a bool array containing the 8 bits from the byte
        /// </summary>
        /// <param name="byteVal">value to expand</param>
        /// <returns>8 expanded boolean bits containing bit values from the byte</returns>
        public static bool[] ToBits(sbyte byteVal) {
            // A negative value keeps its bits; -1 becomes 0xFF and expands to eight true values.
            return ToBits(new byte[] { (byte)byteVal });
        }

        /// <summary>
        /// converts an array of bits to a byte array
        /// </summary>
        /// <param name="bits">array of bits</param>
        /// <returns>array of bytes containing the packed bits</returns>
        public static byte[] ToBytes(bool[] bits) {
            // Rounds up to whole bytes; 9 bits need 2 bytes and an empty array gives 0 bytes.
            byte[] byteArr = new byte[((bits.Length + 7)/8)];

            for (int i = 0;  i < bits.Length; i ++) {
                int ii = i % 8;
                if (bits[i]) {
                    // Packs in the same LSB-first order that ToBits expands, so the two are
                    // inverses for whole bytes.
                    byteArr[(i - ii) / 8] |= (byte)(1 << ii);
                }
            }
            return byteArr;
        }
        
        /// <summary>
        /// converts an array of bits to an sbyte array
        /// </summary>
        /// <param name="bits">array of bits</param>
        /// <returns>array of bytes containing the packed bits</returns>
        public static sbyte[] ToSBytes(bool[] bits) {
            sbyte[] byteArr = new sbyte[((bits.Length + 7)/8)];

            for (int i = 0;  i < bits.Length; i ++) {
                int ii = i % 8;
                if (bits[i]) {
                    // Bit 7 sets the sign bit, so a byte with only that bit set packs to -128.
                    byteArr[(i - ii) / 8] |= (sbyte)(1 << ii);
                }
            }
            return byteArr;
        }
        
        /// <summary>
        /// packs an array of booleans to a byte
        /// </summary>
        /// <param name="values">array of bits to pack</param>
        /// <returns>a byte</returns>
        public static byte ToByte(bool[] values) {
            // Only the first 8 values are used; an empty array throws IndexOutOfRangeException.
            return ToBytes(values)[0];
        }

        /// <summary>
        /// packs an array of booleans to a byte
        /// </summary>
        /// <param name="values">array of bits to pack</param>
        /// <returns>a signed byte</returns>
        public static sbyte ToSByte(bool[] values) {
            // An empty array throws IndexOutOfRangeException, as with ToByte.
            return ToSBytes(values)[0];
        }
        #endregion
    }
}
