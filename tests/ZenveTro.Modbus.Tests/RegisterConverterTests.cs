/*
 * Checks the register conversions of both libraries with one set of cases. The Theory runs each
 * case once for each converter type. Call finds a static method by its name and the runtime types
 * of its arguments, then invokes it. Results come back boxed, so expected values are cast to the
 * exact return type for Assert.Equal to match.
 */
using System;
using Xunit;

namespace ZenveTro.Modbus.Tests
{
    // M21 and S9: both libraries ship a RegisterConverter with the same surface; each case runs on both.
    public class RegisterConverterTests
    {
        public static TheoryData<Type> Converters => new TheoryData<Type>
        {
            typeof(ZenveTro.Modbus.Master.RegisterConverter),
            typeof(ZenveTro.Modbus.Slave.RegisterConverter),
        };

        private static object Call(Type converter, string name, params object[] args)
        {
            // The overload is picked from the arguments' runtime types, so literals must carry the
            // exact type, such as (ushort)0xFFFF, and a null argument cannot be passed.
            var method = converter.GetMethod(name, Array.ConvertAll(args, a => a.GetType()));
            Assert.NotNull(method);
            // The target is null because the methods are static.
            return method.Invoke(null, args);
        }

        [Theory, MemberData(nameof(Converters))]
        public void NumbersRoundTripLowWordFirst(Type c)
        {
            Assert.Equal((short)-1, Call(c, "ToInt16", (ushort)0xFFFF));
            Assert.Equal((ushort)0x8000, Call(c, "ToUInt16", unchecked((short)0x8000)));
            // The int argument is an index: the register at index 1, -1, reads as 65535.
            Assert.Equal((ushort)65535, Call(c, "ToUInt16", new short[] { 0, -1 }, 1));

            Assert.Equal(new short[] { 0x5678, 0x1234 }, Call(c, "ToInt16", 0x12345678));
            Assert.Equal(new short[] { -1, -1 }, Call(c, "ToInt16", -1));
            Assert.Equal(0x12345678, Call(c, "ToInt32", new short[] { 0x5678, 0x1234 }));
            // a negative low word is not sign-extended into the high word
            Assert.Equal(0x00008000, Call(c, "ToInt32", new short[] { unchecked((short)0x8000), 0 }));
            // From index 1, -2 is the low word and -1 the high word, giving 0xFFFFFFFE, which is
            // -2.
            Assert.Equal(-2, Call(c, "ToInt32", new short[] { 9, -2, -1 }, 1));

            Assert.Equal(new short[] { 1, -1 }, Call(c, "ToInt16", 0xFFFF0001u));
            Assert.Equal(0xFFFF0001u, Call(c, "ToUInt32", new short[] { 1, -1 }));
            // From index 1, the low word is 0 and the high word is 0x8000, giving 0x80000000.
            Assert.Equal(0x80000000u, Call(c, "ToUInt32", new short[] { 7, 0, unchecked((short)0x8000) }, 1));

            Assert.Equal(new short[] { 0, 0x3F80 }, Call(c, "ToInt16", 1.0f));
            Assert.Equal(-2.5f, Call(c, "ToSingle", (short[])Call(c, "ToInt16", -2.5f)));

            var regs = new short[4];
            // These overloads write into regs at the given index instead of returning a new array.
            // The int fills indices 1 and 2, then the float overwrites 2 and 3, leaving 0x5678 at
            // index 1.
            Call(c, "ToInt16", 0x12345678, regs, 1);
            Call(c, "ToInt16", 3.75f, regs, 2);
            Assert.Equal((short)0x5678, regs[1]);
            Assert.Equal(3.75f, Call(c, "ToSingle", regs, 2));
            // 0xCAFEBABEu overwrites indices 0 and 1, and reading back from index 0 restores it.
            Call(c, "ToInt16", 0xCAFEBABEu, regs, 0);
            Assert.Equal(0xCAFEBABEu, Call(c, "ToUInt32", regs, 0));
        }

        [Fact]
        public void MasterDoubleTakesLeastSignificantWordFirst()
        {
            long bits = BitConverter.DoubleToInt64Bits(-1234.5678);
            var regs = new short[] { 0, (short)bits, (short)(bits >> 16), (short)(bits >> 32), (short)(bits >> 48) };
            Assert.Equal(-1234.5678, ZenveTro.Modbus.Master.RegisterConverter.ToDouble(regs, 1));
        }

        [Theory, MemberData(nameof(Converters))]
        public void StringPacksTwoCharactersPerRegisterWithinLimitAndFill(Type c)
        {
            // first character in the low byte, an odd count rounds up
            Assert.Equal(new short[] { 0x4241, 0x43 }, Call(c, "ToInt16", "ABC", 4, false));
            // fill pads to the limit
            Assert.Equal(new short[] { 0x4241, 0x43, 0, 0 }, Call(c, "ToInt16", "ABC", 4, true));
            // text past the limit is cut off
            Assert.Equal(new short[] { 0x4548, 0x4C4C }, Call(c, "ToInt16", "HELLO", 2, false));
            // limits above 125 are capped, and fill pads to the cap
            Assert.Equal(125, ((short[])Call(c, "ToInt16", "AB", 200, true)).Length);
            // 300 characters would need 150 registers, and without fill the cap still cuts them to
            // 125.
            Assert.Equal(125, ((short[])Call(c, "ToInt16", new string('x', 300), 300, false)).Length);
        }

        [Theory, MemberData(nameof(Converters))]
        public void BitsGoLeastSignificantFirst(Type c)
        {
            // 0x05 sets bits 0 and 2, which come out at indices 0 and 2.
            Assert.Equal(new[] { true, false, true, false, false, false, false, false }, Call(c, "ToBits", (byte)0x05));
            // -128 has the byte pattern 0x80, so only bit 7 is set.
            Assert.Equal(new[] { false, false, false, false, false, false, false, true }, Call(c, "ToBits", (sbyte)-128));
            // An array gives eight bits per byte, in order: 0x01 sets bit 0 and 0x80 sets bit 15.
            var bits = (bool[])Call(c, "ToBits", new byte[] { 0x01, 0x80 });
            Assert.True(bits[0] && bits[15]);
            Assert.Equal(2, Array.FindAll(bits, b => b).Length);
            Assert.Equal(16, ((bool[])Call(c, "ToBits", new sbyte[] { 1, -1 })).Length);

            var nine = new[] { true, false, false, false, false, false, false, true, true };
            // Nine bits need two bytes. Bits 0 and 7 give 0x81, and bit 8 becomes bit 0 of the
            // second byte.
            Assert.Equal(new byte[] { 0x81, 0x01 }, Call(c, "ToBytes", nine));
            // 0x81 read as an sbyte is -127.
            Assert.Equal(new sbyte[] { -127, 1 }, Call(c, "ToSBytes", nine));
            // ToByte and ToSByte take only the first eight bits.
            Assert.Equal((byte)0x81, Call(c, "ToByte", nine));
            Assert.Equal((sbyte)-127, Call(c, "ToSByte", nine));
            // The round trip pads to 16 bits, so only the first nine are compared.
            Assert.Equal(nine, ((bool[])Call(c, "ToBits", (byte[])Call(c, "ToBytes", nine)))[..9]);
        }
    }
}
