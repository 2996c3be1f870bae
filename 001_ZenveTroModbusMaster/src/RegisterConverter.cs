using System;
using System.Text;

namespace ZenveTro.Modbus.Master
{
    /// <summary>
    /// This class can convert between 2 16-bit holding or input registers and 
    /// "real" datatypes. For example, modbus registers times 2 form a float.
    /// </summary>
    public class RegisterConverter
    {
        /// <summary>
        /// Converts a 16 bit Int to an Int16.
        /// </summary>
        /// <param name="ushortVal">register value</param>
        /// <returns>int16 value</returns>
        public static short ToInt16(ushort ushortVal)
        {
            // The bits are reinterpreted without an overflow check, so 0xFFFF becomes -1 and
            // 0x8000 becomes -32768.
            return unchecked((short)ushortVal);
        }

        /// <summary>
        /// Converts an Int32 to an array of two Int16.
        /// </summary>
        /// <param name="intVal">Int32 value</param>
        /// <returns>int16 array</returns>
        public static short[] ToInt16(Int32 intVal)
        {
            // The low word goes first and the high word second. For example, 0x12345678 gives
            // {0x5678, 0x1234}.
            return new short[] { (short)(intVal & 0xffff), (short)(intVal >> 16) };
        }

        /// <summary>
        /// Converts an unsigned Int32 to an array of two Int16.
        /// </summary>
        /// <param name="intVal">uint32 value</param>
        /// <returns>int16 array</returns>
        public static short[] ToInt16(UInt32 intVal)
        {
            // This uses the same low-word-first order as the Int32 overload. For example,
            // 0xFFFF0001 gives {1, -1}.
            return new short[] { (short)(intVal & 0xffff), (short)(intVal >> 16) };
        }

        /// <summary>
        /// Converts a Single (float) to an array of two Int16.
        /// </summary>
        /// <param name="floatVal">float value</param>
        /// <returns>int16 array</returns>
        public static short[] ToInt16(float floatVal)
        {
            short[] regArr = new short[2];
            // GetBytes follows machine endianness, so on a little-endian host element 0 holds the
            // low half of the IEEE bits.
            byte[] bytes = BitConverter.GetBytes(floatVal);

            // For example, 1.0f has the bits 0x3F800000, giving {0x0000, 0x3F80}.
            regArr[0] = BitConverter.ToInt16(bytes, 0);
            regArr[1] = BitConverter.ToInt16(bytes, 2);
            return regArr;
        }

        /// <summary>
        /// Converts an Int32 to an array of two Int16. The values are written to regArr at startIndex.
        /// </summary>
        /// <param name="intVal">Int32 value to convert</param>
        /// <param name="regArr">target array</param>
        /// <param name="startIndex">array index at which write begins</param>
        public static void ToInt16(Int32 intVal, short[] regArr, int startIndex)
        {            
            // This writes two elements, so startIndex+1 must be inside the array or an
            // IndexOutOfRangeException is thrown.
            regArr[startIndex] = (short)(intVal & 0xffff);
            regArr[startIndex + 1] = (short)(intVal >> 16);
        }

        /// <summary>
        /// Converts an UInt32 to an array of two Int16. The values are written to regArr at startIndex.
        /// </summary>
        /// <param name="intVal">UInt32 value to convert</param>
        /// <param name="regArr">target array</param>
        /// <param name="startIndex">array index at which write begins</param>
        public static void ToInt16(UInt32 intVal, short[] regArr, int startIndex)
        {
            regArr[startIndex] = (short)(intVal & 0xffff);
            regArr[startIndex + 1] = (short)(intVal >> 16);
        }

        /// <summary>
        /// Converts a single (float) value to an array of two Int16. The values are written to regArr at startIndex.
        /// </summary>
        /// <param name="floatVal">single value to convert</param>
        /// <param name="regArr">target array</param>
        /// <param name="startIndex">array index at which write begins</param>
        public static void ToInt16(float floatVal, short[] regArr, int startIndex)
        {
            byte[] bytes = BitConverter.GetBytes(floatVal);
            // This uses the same word order as the float overload that returns an array.
            regArr[startIndex] = BitConverter.ToInt16(bytes, 0);
            regArr[startIndex + 1] = BitConverter.ToInt16(bytes, 2);
        }

        /// <summary>
        /// Converts an Int16 to an unsigned 16 bit Int.
        /// </summary>
        /// <param name="ushortVal">Int16 value to convert</param>
        /// <returns>ushort value</returns>
        public static ushort ToUInt16(Int16 ushortVal)
        {
            // For example, -1 becomes 65535, and the bits are unchanged.
            return unchecked((ushort)ushortVal);
        }

        /// <summary>
        /// Converts the register at startIndex to an unsigned 16 bit Int (ushort).
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <param name="startIndex">start index</param>
        /// <returns>ushort value</returns>
        public static ushort ToUInt16(short[] regArr, int startIndex)
        {
            return unchecked((ushort)regArr[startIndex]);
        }

        /// <summary>
        /// Converts two 16 bit holding or input registers starting at array index 0 to an Int32.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <returns>Int32 value</returns>
        public static Int32 ToInt32(short[] regArr)
        {
            return ToInt32(regArr, 0);
        }

        /// <summary>
        /// Converts two 16 bit holding or input registers starting at startIndex to an Int32.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <param name="startIndex">start index</param>
        /// <returns>Int32 value</returns>
        public static Int32 ToInt32(short[] regArr, int startIndex)
        {
            // Masking with 0xffff stops sign extension of the low word. Without it, a negative low
            // word would set the upper 16 bits. For example, {0x5678, 0x1234} gives 0x12345678.
            return (0xffff & regArr[startIndex]) | (0xffff & regArr[startIndex + 1]) << 16;
        }

        /// <summary>
        /// Converts two 16 bit holding or input registers starting at array index 0 to an UInt32.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <returns>UInt32 value</returns>
        public static UInt32 ToUInt32(short[] regArr)
        {
            return ToUInt32(regArr, 0);
        }

        /// <summary>
        /// Converts two 16 bit holding or input registers starting at startIndex to an UInt32.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <param name="startIndex">start index</param>
        /// <returns>UInt32 value</returns>
        public static UInt32 ToUInt32(short[] regArr, int startIndex)
        {
            // This reads the low word at startIndex and the high word after it, matching the order
            // ToInt16 writes.
            return unchecked((UInt32)((0xffff & regArr[startIndex]) | (0xffff & regArr[startIndex + 1]) << 16));
        }

        /// <summary>
        /// Converts two 16 bit holding or input registers starting at array index 0 to a float.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <returns>float value</returns>
        public static float ToSingle(short[] regArr)
        {
            return ToSingle(regArr, 0);
        }

        /// <summary>
        /// Converts two 16 bit holding or input registers starting at startIndex to a float.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <param name="startIndex">start index</param>
        /// <returns>float value</returns>
        public static float ToSingle(short[] regArr, int startIndex)
        {
            // The combined int is turned back into bytes and reinterpreted as an IEEE float, which
            // is the inverse of ToInt16(float) on the same host.
            return BitConverter.ToSingle(BitConverter.GetBytes(((0xffff & regArr[startIndex]) | (0xffff & regArr[startIndex + 1]) << 16)), 0);
        }
        
        /// <summary>
        /// Converts four 16 bit holding or input registers starting at startIndex to a double.
        /// </summary>
        /// <param name="regArr">Int16 array</param>
        /// <param name="startIndex">start index</param>
        /// <returns>double value</returns>
        public static double ToDouble(short[] regArr, int startIndex)
        {   
            // The long mask 0xffffL keeps each shift 64-bit. Word 0 is the least significant and
            // word 3 the most significant, and four elements from startIndex must exist.
            return BitConverter.ToDouble(BitConverter.GetBytes(
                  (0xffffL & regArr[startIndex]) 
                |((0xffffL & regArr[startIndex + 1]) << 16) 
                | ((0xffffL & regArr[startIndex + 2]) << 32) 
                | ((0xffffL & regArr[startIndex + 3]) << 48)), 0);
        }

        /// <summary>
        /// Converts an ASCII string to a number of Int16 values. 
        /// </summary>
        /// <param name="s">string value</param>
        /// <param name="wordLimit">number of registers</param>
        /// <param name="fill">true = retrieves highest supported byte count (wordLimit is not restricting), else = reduced by byte count of string</param>
        /// <returns>int16 value</returns>
        public static Int16[] ToInt16(string s, int wordLimit, bool fill)
        {
            int numRegs;
            // Characters outside ASCII each count as one byte and encode as '?'.
            int byteCount = Encoding.ASCII.GetByteCount(s);

            // The limit is capped at 125, the largest register count in one standard Modbus read.
            if (wordLimit > 125)
            {
                wordLimit = 125;
            }

            // An odd byte count is rounded up, so 5 bytes need 3 registers and the last high byte
            // stays zero.
            if (byteCount % 2 == 0)
            {
                numRegs = byteCount / 2;
            }
            else
            {
                numRegs = (byteCount + 1) / 2;
            }
            if (numRegs > wordLimit)
            {
                numRegs = wordLimit;
            }

            // Fill pads the result to wordLimit, after the 125 cap. For example, "AB" with limit 4
            // and fill gives 4 registers, and with limit 200 it gives 125.
            if (fill)
            {
                numRegs = wordLimit;
            }

            Int16[] regArr = new Int16[numRegs];
            // The copy goes in memory order, so on little-endian hosts the first character is the
            // low byte of a register. Excess text is truncated.
            System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(s), 0, regArr, 0, Math.Min(byteCount, numRegs * 2));

            return regArr;
        }

        /// <summary>
        /// Converts a byte array into a boolean array.
        /// </summary>
        /// <param name="byteArr">byte array</param>
        /// <returns>boolean array</returns>
        public static bool[] ToBits(byte[] byteArr)
        {
            // Bits are produced least significant first within each byte. For example, 0x05 gives
            // true, false, true, and then five falses.
            bool[] bitVal = new bool[byteArr.Length * 8];
            int bitIdx = 0;
            // This starts at -1 because it is incremented at bit 0 of each byte, before first use.
            int arrIdx = -1;
            while (bitIdx < bitVal.Length)
            {
                int bitInByte = bitIdx % 8;
                if (bitInByte == 0)
                {
                    arrIdx++;
                }
                bitVal[bitIdx] =((byteArr[arrIdx] >> bitInByte) & 1) == 1; 
                bitIdx++;
            }
            return bitVal;
        }

        /// <summary>
        /// Converts a sbyte array into a boolean array.
        /// </summary>
        /// <param name="byteArr">sbyte array</param>
        /// <returns>boolean array</returns>
        public static bool[] ToBits(sbyte[] byteArr)
        {
            // The array-reference cast reinterprets the sbyte array as a byte array, which the
            // runtime allows, and copies nothing.
            return ToBits((byte[])(object)byteArr);
        }

        /// <summary>
        /// Converts a byte into a boolean array.
        /// </summary>
        /// <param name="byteVal">byte value</param>
        /// <returns>boolean array</returns>
        public static bool[] ToBits(byte byteVal)
        {   
            return ToBits(new byte[]{byteVal});
        }
        /// <summary>
        /// Converts a sbyte into a boolean array.
        /// </summary>
        /// <param name="byteVal">sbyte value</param>
        /// <returns>boolean array</returns>
        public static bool[] ToBits(sbyte byteVal)
        {
            return ToBits(new byte[]{(byte)byteVal});
        }

        /// <summary>
        /// Converts a boolean array into a byte array.
        /// </summary>
        /// <param name="bits">boolean array</param>
        /// <returns>byte array</returns>
        public static byte[] ToBytes(bool[] bits)
        {
            // The size rounds up, so 9 bits need 2 bytes. Unused high bits stay clear.
            byte[] bytes = new byte[(bits.Length+7) / 8];
            int bitIdx = 0;
            int arrIdx = -1;
            while (bitIdx < bits.Length)
            {
                int bitInByte = bitIdx % 8;
                if (bitInByte == 0)
                {
                    arrIdx++;
                }

                if (bits[bitIdx])
                {
                    // Bit i goes into bit (i % 8) of byte i / 8, the inverse of ToBits.
                    bytes[arrIdx] |= (byte)(1 << bitInByte);
                }
                bitIdx++;
            }
            return bytes;
        }

        /// <summary>
        /// Converts a boolean array into a sbyte array.
        /// </summary>
        /// <param name="bits">boolean array</param>
        /// <returns>sbyte array</returns>
        public static sbyte[] ToSBytes(bool[] bits)
        {
            sbyte[] bytes = new sbyte[(bits.Length + 7) / 8];
            int bitIdx = 0;
            int arrIdx = -1;
            while (bitIdx < bits.Length)
            {
                int bitInByte = bitIdx % 8;
                if (bitInByte == 0)
                {
                    arrIdx++;
                }

                if (bits[bitIdx])
                {
                    // For bit 7, 1 << 7 is 128, which becomes -128 under the unchecked sbyte cast.
                    bytes[arrIdx] |= (sbyte)(1 << bitInByte);
                }
                bitIdx++;
            }
            return bytes;
        }

        /// <summary>
        /// Converts a boolean array to a single byte.
        /// </summary>
        /// <param name="values">boolean array</param>
        /// <returns>byte</returns>
        public static byte ToByte(bool[] values)
        {
            // An empty array gives a zero-length result, so indexing [0] throws. Bits after the
            // eighth are ignored.
            return ToBytes(values)[0];
        }        

        /// <summary>
        /// Converts a boolean array to a single sbyte.
        /// </summary>
        /// <param name="values">boolean array</param>
        /// <returns>sbyte</returns>
        public static sbyte ToSByte(bool[] values)
        {
            return ToSBytes(values)[0];
        }        
    }
}
