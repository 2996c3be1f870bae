/*
 * Runs each master job against a real slave server on a loopback port. The constructor starts a
 * slave through SlaveRunner, counts connections through the slave's connectEvent, and opens a
 * shared master; Dispose closes the master before the slave. Tests call the master and then check
 * the TestTable arrays directly, or set the arrays and read them back through the master, so every
 * call is checked in both directions. xUnit builds a new instance for each test, so every test
 * gets its own port, slave and table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;
using ZenveTro.Modbus.Master;
using ZenveTro.Modbus.Slave;
using Errors = ZenveTro.Modbus.Master.BusProtocolErrors;

namespace ZenveTro.Modbus.Tests
{
    // The master library's jobs over Modbus/TCP, against the slave library (slave address 1).
    public sealed class MasterTests : IDisposable
    {
        private readonly SlaveRunner runner;
        private readonly TestTable t;
        private readonly MbusTcpMasterProtocol master;
        private readonly int port;
        /// <summary>
        /// Incremented with Interlocked.Increment from the slave's connectEvent handler and read by
        /// the test.
        /// </summary>
        private int connects;

        public MasterTests()
        {
            var slave = new MbusTcpSlaveProtocol();
            // The handler returns true for every connection and only counts it.
            slave.connectEvent += (s, e) => { Interlocked.Increment(ref connects); return true; };
            runner = SlaveRunner.Ip(slave, out port);
            t = runner.Table;
            master = Net.Open<MbusTcpMasterProtocol>(port);
        }

        public void Dispose()
        {
            master.Dispose();
            runner.Dispose();
        }

        [Fact]
        public void M1_TcpMasterOpensReopensAndCloses()
        {
            // A second master on the same port, alongside the shared one opened in the
            // constructor.
            var m = new MbusTcpMasterProtocol();
            Assert.Equal(502, m.port);
            m.port = (short)port;
            Assert.Equal(port, m.getPort());
            m.hostName = "localhost";
            Assert.False(m.isOpen());
            Assert.Equal(0, m.openProtocol());
            Assert.True(m.isOpen());
            Assert.Equal(0, m.writeSingleRegister(1, 1, (short)7));
            // The slave hands the table the same 1-based reference the master used, so reference 1
            // lands at Holding[1].
            Assert.Equal(7, t.Holding[1]);

            // an idle link is closed after the closing timeout and opened again for the next request
            Assert.Equal(0, m.setClosingTimeout(150));
            // Sleeping well past the 150 ms timeout lets the idle link close, so the next write
            // has to reconnect.
            Thread.Sleep(400);
            Assert.Equal(0, m.writeSingleRegister(1, 1, (short)8));
            Assert.Equal(8, t.Holding[1]);
            // Three connections: the shared master's, this master's first open, and its reopen
            // after the idle close.
            Assert.Equal(3, connects);

            m.closeProtocol();
            Assert.False(m.isOpen());
            Assert.Equal(0, m.openProtocol("127.0.0.1"));
            Assert.Equal("127.0.0.1", m.hostName);
            m.Dispose();
            // Calling Dispose a second time must not throw.
            m.Dispose();
        }

        [Fact]
        public void M9_CoilsAndDiscretes()
        {
            Assert.Equal(0, master.writeCoil(1, 3, true));
            Assert.True(t.Coils[3]);
            Assert.Equal(0, master.forceMultipleCoils(1, 10, new[] { true, false, true }));
            // The trailing count limits the write to the first 2 values, so coil 22 stays false.
            Assert.Equal(0, master.forceMultipleCoils(1, 20, new[] { true, true, true }, 2));
            // Ranges exclude their end, so [10..14] covers coils 10 to 13 and shows that coil 13
            // was not touched.
            Assert.Equal(new[] { true, false, true, false }, t.Coils[10..14]);
            Assert.Equal(new[] { true, true, false }, t.Coils[20..23]);

            var bits = new bool[3];
            Assert.Equal(0, master.readCoils(1, 10, bits));
            Assert.Equal(new[] { true, false, true }, bits);
            bits = new[] { false, false, true };
            // With a count of 2, only bits[0] and bits[1] are filled, and bits[2] keeps the true
            // it already held.
            Assert.Equal(0, master.readCoils(1, 20, bits, 2));
            Assert.Equal(new[] { true, true, true }, bits);

            t.Discretes[100] = t.Discretes[108] = true;
            var inputs = new bool[9];
            Assert.Equal(0, master.readInputDiscretes(1, 100, inputs));
            // Nine discretes cross a byte boundary. Only the first and last are set.
            Assert.Equal(new[] { true, false, false, false, false, false, false, false, true }, inputs);
            inputs = new bool[2];
            Assert.Equal(0, master.readInputDiscretes(1, 108, inputs, 1));
            // Count 1 fills only inputs[0]. inputs[1] keeps false, although Discretes[109] is also
            // false.
            Assert.Equal(new[] { true, false }, inputs);
        }

        [Fact]
        public void M10_SixteenBitRegisters()
        {
            Assert.Equal(0, master.writeMultipleRegisters(1, 1, new short[] { 1, -2, 3 }));
            // The ushort overload with count 1 sends only 65535, which the slave stores as -1.
            // 40000 is not sent, so Holding[5] stays 0.
            Assert.Equal(0, master.writeMultipleRegisters(1, 4, new ushort[] { 65535, 40000 }, 1));
            Assert.Equal(new short[] { 1, -2, 3, -1, 0 }, t.Holding[1..6]);
            var s = new short[3];
            Assert.Equal(0, master.readMultipleRegisters(1, 1, s));
            Assert.Equal(new short[] { 1, -2, 3 }, s);
            var u = new ushort[3];
            Assert.Equal(0, master.readMultipleRegisters(1, 2, u, 2));
            // Count 2 fills u[0] and u[1] from references 2 and 3, and the stored -2 reads as
            // 65534. u[2] keeps its 0.
            Assert.Equal(new ushort[] { 65534, 3, 0 }, u);

            t.Input[7] = 42;
            t.Input[8] = -1;
            Assert.Equal(0, master.readInputRegisters(1, 7, u));
            // The full three-element read from reference 7 gives 42, then 65535 for the stored -1,
            // then 0 from reference 9.
            Assert.Equal(new ushort[] { 42, 65535, 0 }, u);
            Assert.Equal(0, master.readInputRegisters(1, 8, s, 1));
            Assert.Equal(-1, s[0]);

            Assert.Equal(0, master.writeSingleRegister(1, 50, (short)-5));
            Assert.Equal(0, master.writeSingleRegister(1, 51, (ushort)65534));
            // 65534 is the ushort form of -2, so both overloads store the same kind of value.
            Assert.Equal(new short[] { -5, -2 }, t.Holding[50..52]);

            t.Holding[60] = 0x1234;
            Assert.Equal(0, master.maskWriteRegister(1, 60, 0x00F2, 0x0025));
            // The result is (current AND and-mask) OR (or-mask AND NOT and-mask). Here 0x1234 &
            // 0x00F2 = 0x30 and 0x0025 & ~0x00F2 = 0x05, giving 0x35.
            Assert.Equal((0x1234 & 0x00F2) | (0x0025 & ~0x00F2), t.Holding[60]);

            // the write goes first, then the read
            var read = new short[2];
            Assert.Equal(0, master.readWriteRegisters(1, 70, read, 70, new short[] { 9, 8 }));
            Assert.Equal(new short[] { 9, 8 }, read);
            // Count 1 on both sides. Only 5 is written, at reference 71, and only read[0] is
            // filled, from reference 70, which still holds 9; read[1] keeps 8.
            Assert.Equal(0, master.readWriteRegisters(1, 70, read, 1, 71, new short[] { 5, 6 }, 1));
            Assert.Equal(new short[] { 9, 5 }, t.Holding[70..72]);
            Assert.Equal(9, read[0]);
        }

        [Fact]
        public void M11_WideValuesAndWordOrder()
        {
            // Slave address 2 shares the same table, so the per-slave settings below write into
            // the same arrays.
            Assert.Equal(0, runner.Server.addDataTable(2, t));
            Assert.Equal(0, master.writeMultipleRegisters(1, 1, new int[] { 0x12345678 }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 3, new float[] { 1.0f }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 5, new long[] { 0x1122334455667788 }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 9, new double[] { -2.5 }));
            // By default the low word comes first. 0x12345678 becomes 0x5678, 0x1234, and 1.0f,
            // with bits 0x3F800000, becomes 0, 0x3F80. The long's four words go least significant
            // first.
            Assert.Equal(new short[] { 0x5678, 0x1234, 0, 0x3F80, 0x7788, 0x5566, 0x3344, 0x1122 }, t.Holding[1..9]);
            // Bytes copies the double's four registers in memory order. On a little-endian host,
            // low word first in memory is the raw IEEE bit pattern.
            Assert.Equal(BitConverter.DoubleToInt64Bits(-2.5), BitConverter.ToInt64(Bytes(t.Holding[9..13])));

            var ui = new uint[1];
            var f = new float[1];
            var ul = new ulong[1];
            var d = new double[1];
            Assert.Equal(0, master.readMultipleRegisters(1, 1, ui));
            Assert.Equal(0, master.readMultipleRegisters(1, 3, f));
            Assert.Equal(0, master.readMultipleRegisters(1, 5, ul));
            Assert.Equal(0, master.readMultipleRegisters(1, 9, d));
            Assert.Equal((0x12345678u, 1.0f, 0x1122334455667788ul, -2.5), (ui[0], f[0], ul[0], d[0]));

            // Copies registers 1 to 12 into Input so the input-register reads below see the same
            // words.
            Array.Copy(t.Holding, 1, t.Input, 1, 12);
            var i = new int[1];
            var l = new long[1];
            Assert.Equal(0, master.readInputRegisters(1, 1, i));
            Assert.Equal(0, master.readInputRegisters(1, 3, f));
            Assert.Equal(0, master.readInputRegisters(1, 5, l));
            Assert.Equal(0, master.readInputRegisters(1, 9, d));
            Assert.Equal((0x12345678, 1.0f, 0x1122334455667788L, -2.5), (i[0], f[0], l[0], d[0]));

            // high word first: ints (and 64-bit ints) by configureBigEndianInts, floats by configureSwappedFloats
            master.configureBigEndianInts();
            Assert.Equal(0, master.writeMultipleRegisters(1, 1, new int[] { 0x12345678 }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 3, new float[] { 1.0f }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 5, new long[] { 0x1122334455667788 }));
            // Big-endian ints put the high word first for the int and the long only. The float at
            // reference 3 stays low word first.
            Assert.Equal(new short[] { 0x1234, 0x5678, 0, 0x3F80, 0x1122, 0x3344, 0x5566, 0x7788 }, t.Holding[1..9]);
            master.configureLittleEndianInts();
            master.configureSwappedFloats();
            Assert.Equal(0, master.writeMultipleRegisters(1, 1, new int[] { 0x12345678 }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 3, new float[] { 1.0f }));
            // Swapped floats put the float's high word first, 0x3F80 then 0, while ints are back
            // to low word first.
            Assert.Equal(new short[] { 0x5678, 0x1234, 0x3F80, 0 }, t.Holding[1..5]);
            // Restores the global default so the per-slave checks below start from low word first.
            master.configureIeeeFloats();

            // a per-slave setting wins for that slave address only
            Assert.Equal(0, master.configureBigEndianInts(2));
            Assert.Equal(0, master.configureSwappedFloats(2));
            Assert.Equal(0, master.writeMultipleRegisters(2, 1, new int[] { 0x12345678 }));
            Assert.Equal(0, master.writeMultipleRegisters(2, 3, new float[] { 1.0f }));
            // Slave 2 now gets the high word first for both ints and floats.
            Assert.Equal(new short[] { 0x1234, 0x5678, 0x3F80, 0 }, t.Holding[1..5]);
            Assert.Equal(0, master.writeMultipleRegisters(1, 1, new int[] { 0x12345678 }));
            // Slave 1 still follows the global defaults, low word first.
            Assert.Equal(0x5678, t.Holding[1]);
            Assert.Equal(0, master.configureLittleEndianInts(2));
            Assert.Equal(0, master.configureIeeeFloats(2));
            Assert.Equal(0, master.writeMultipleRegisters(2, 1, new float[] { 1.0f }));
            // After slave 2 is reset, a float lands low word first again: 0 at reference 1 and
            // 0x3F80 at reference 2.
            Assert.Equal(0x3F80, t.Holding[2]);

            // the obsolete properties and typed methods
            master.bigEndianInts = true;
            master.swappedFloats = true;
            Assert.True(master.bigEndianInts && master.swappedFloats);
            // With count 1, only 0x12345678 is sent, high word first because bigEndianInts is set.
            // The float at reference 3 goes high word first because swappedFloats is set.
            Assert.Equal(0, master.writeMultipleLongInts(1, 1, new[] { 0x12345678, 0 }, 1));
            Assert.Equal(0, master.writeMultipleFloats(1, 3, new[] { 1.0f }));
            Assert.Equal(new short[] { 0x1234, 0x5678, 0x3F80, 0 }, t.Holding[1..5]);
            Assert.Equal(0, master.readMultipleLongInts(1, 1, i));
            Assert.Equal(0, master.readMultipleFloats(1, 3, f, 5));
            Assert.Equal((0x12345678, 1.0f), (i[0], f[0]));
            master.bigEndianInts = false;
            master.swappedFloats = false;
            // With both flags cleared, the input reads use low word first. Input still holds the
            // words copied earlier: 0x5678, 0x1234 from reference 1, and 0, 0x3F80 from reference
            // 3.
            Assert.Equal(0, master.readInputLongInts(1, 1, i, 1));
            Assert.Equal(0, master.readInputFloats(1, 3, f));
            Assert.Equal((0x12345678, 1.0f), (i[0], f[0]));
        }

        [Fact]
        public void M11_EnronModeUsesOne32BitRegisterPerValue()
        {
            Assert.Equal(0, runner.Server.addDataTable(2, t));
            // Enron mode sends each int or float as one 32-bit register, and the slave hands
            // references 5001 and up to the Enron table instead of Holding.
            master.configureEnron32BitMode();
            Assert.Equal(0, master.writeMultipleRegisters(1, 5001, new int[] { 100000, -1 }));
            Assert.Equal(0, master.writeMultipleRegisters(1, 7001, new float[] { 1.5f }));
            Assert.Equal(new[] { 100000, -1 }, t.Enron[5001..5003]);
            // The float's bit pattern is stored as a plain int in the Enron table.
            Assert.Equal(BitConverter.SingleToInt32Bits(1.5f), t.Enron[7001]);
            var i = new int[2];
            var f = new float[1];
            Assert.Equal(0, master.readMultipleRegisters(1, 5001, i));
            Assert.Equal(0, master.readMultipleRegisters(1, 7001, f));
            Assert.Equal((100000, -1, 1.5f), (i[0], i[1], f[0]));

            master.configureStandard32BitMode();
            Assert.Equal(0, master.configureEnron32BitMode(2));
            Assert.Equal(0, master.writeMultipleRegisters(1, 5000, new int[] { 7 }));
            // Slave 1 is back in standard mode while slave 2 keeps Enron mode. So 7 goes to slave
            // 1 as two 16-bit words, and only the write to slave 2 reaches t.Enron.
            Assert.Equal(0, master.writeMultipleRegisters(2, 5020, new int[] { 8 }));
            // references below 5001 stay 16-bit registers on the slave
            Assert.Equal(new short[] { 7, 0 }, t.Holding[5000..5002]);
            Assert.Equal(8, t.Enron[5020]);
            // Resets slave 2 so its setting does not outlive the check.
            Assert.Equal(0, master.configureStandard32BitMode(2));
        }

        [Fact]
        public void M12_ReferencesCountFromOneOrZero()
        {
            Assert.Equal(0, runner.Server.addDataTable(2, t));
            master.configureCountFromZero();
            Assert.Equal(0, master.writeSingleRegister(1, 5, (short)1));
            master.configureCountFromOne();
            Assert.Equal(0, master.writeSingleRegister(1, 5, (short)2));
            // Counting from zero shifts a reference up by one: reference 5 reached Holding[6],
            // while counting from one sends reference 5 to Holding[5].
            Assert.Equal(new short[] { 2, 1 }, t.Holding[5..7]);
            // Reference 0 is out of range when counting from one.
            Assert.Equal(Errors.FTALK_ILLEGAL_ARGUMENT_ERROR, master.writeSingleRegister(1, 0, (short)3));

            Assert.Equal(0, master.configureCountFromZero(2));
            Assert.Equal(0, master.writeSingleRegister(2, 0, (short)4));
            Assert.Equal(0, master.writeSingleRegister(1, 2, (short)5));
            // Slave 2 counts from zero, so its reference 0 lands at index 1. Slave 1 still counts
            // from one, so its reference 2 lands at index 2.
            Assert.Equal(new short[] { 4, 5 }, t.Holding[1..3]);
            Assert.Equal(0, master.configureCountFromOne(2));
            Assert.Equal(Errors.FTALK_ILLEGAL_ARGUMENT_ERROR, master.writeSingleRegister(2, 0, (short)6));
        }

        [Fact]
        public void M13_Mod10000()
        {
            Assert.Equal(0, master.writeMultipleMod10000(1, 1, new[] { 12345678, 9999 }));
            // Each value becomes value mod 10000 in the low register and the quotient in the next.
            // 12345678 gives 5678 then 1234, and 9999 gives 9999 then 0.
            Assert.Equal(new short[] { 5678, 1234, 9999, 0 }, t.Holding[1..5]);
            var v = new int[2];
            Assert.Equal(0, master.readMultipleMod10000(1, 1, v));
            Assert.Equal(new[] { 12345678, 9999 }, v);
            t.Input[1] = 1;
            t.Input[2] = 2;
            Assert.Equal(0, master.readInputMod10000(1, 1, v, 1));
            // Registers 1 and 2 combine as 2 * 10000 + 1 = 20001. Count 1 fills only v[0].
            Assert.Equal(20001, v[0]);

            master.configureBigEndianInts();
            Assert.Equal(0, master.writeMultipleMod10000(1, 10, new[] { 20001, 5 }, 1));
            // With big-endian ints the high part comes first, so 20001 gives 2 then 1. Count 1
            // leaves 5 unsent, so reference 12 stays 0.
            Assert.Equal(new short[] { 2, 1, 0 }, t.Holding[10..13]);
            Assert.Equal(0, master.readMultipleMod10000(1, 10, v, 1));
            Assert.Equal(20001, v[0]);
        }

        [Fact]
        public void M14_FileRecords()
        {
            var write = new[]
            {
                new MbusMasterFunctions.FileSubRequest { refType = 6, fileNo = 1, recordNo = 0, recordArr = new short[] { 1, 2 } },
                new MbusMasterFunctions.FileSubRequest { refType = 6, fileNo = 3, recordNo = 9, recordArr = new short[] { -3 } },
            };
            // Two sub-requests in one call, each naming its own file and starting record.
            Assert.Equal(0, master.writeFileRecord(1, write));
            Assert.Equal(0, master.writeFileRecord(1, 6, 4, 100, new short[] { 7, 8, 9 }));
            // The single-file overload wrote 7, 8 and 9 to records 100 to 102 of file 4, so record
            // 101 holds 8.
            Assert.Equal((1, 2, -3, 8), (t.Records[(1, 0)], t.Records[(1, 1)], t.Records[(3, 9)], t.Records[(4, 101)]));

            var read = new[]
            {
                new MbusMasterFunctions.FileSubRequest { refType = 6, fileNo = 1, recordNo = 0, recordArr = new short[2] },
                new MbusMasterFunctions.FileSubRequest { refType = 6, fileNo = 4, recordNo = 100, recordArr = new short[3] },
            };
            // Each sub-request's recordArr is filled in place with as many records as its length.
            Assert.Equal(0, master.readFileRecord(1, read));
            Assert.Equal(new short[] { 1, 2 }, read[0].recordArr);
            Assert.Equal(new short[] { 7, 8, 9 }, read[1].recordArr);
            var one = new short[1];
            // Single-file overload: reference type 6, file 3, record 9, one record.
            Assert.Equal(0, master.readFileRecord(1, 6, 3, 9, one));
            Assert.Equal(-3, one[0]);
        }

        [Fact]
        public void M15_Diagnostics()
        {
            t.ExceptionStatus = 0x5A;
            Assert.Equal(0, master.readExceptionStatus(1, out byte status));
            Assert.Equal(0x5A, status);
            var query = new byte[] { 1, 2, 3, 0xFF };
            Assert.Equal(0, master.returnQueryData(1, query, out var echo));
            Assert.Equal(query, echo);

            // At least 2, because the slave has served the two requests above.
            Assert.True(runner.Server.getTotalCounter() >= 2);
            Assert.Equal(0, master.restartCommunicationsOption(1, 0));
            Assert.True(runner.Server.getTotalCounter() >= 3);
            Assert.Equal(0, master.restartCommunicationsOption(1, 1));
            // Option 0 keeps the slave's total counter, which has now also counted the restart
            // request. Option 1 clears it, so it reads 0 or 1, depending on whether the restart
            // request itself was counted.
            Assert.InRange(runner.Server.getTotalCounter(), 0, 1);
        }

        [Fact]
        public void M16_DeviceIdentificationPages()
        {
            t.DeviceIds[0] = "ZenveTro";
            t.DeviceIds[1] = "Test slave";
            t.DeviceIds[2] = "1.0";
            for (int id = 3; id <= 6; id++)
                t.DeviceIds[id] = new string((char)('a' + id), 100);
            t.DeviceIds[0x80] = "extended";
            t.DeviceIds[0x90] = new string('x', 130);

            int objId = 0;
            // Category 1 returns only ids 0 to 2. An objId of -1 means no more objects follow.
            Assert.Equal(0, master.readDeviceIdentification(1, 1, ref objId, out var objects));
            Assert.Equal(new[] { "ZenveTro", "Test slave", "1.0" }, Array.ConvertAll(objects, o => o.data));
            Assert.Equal(new[] { 0, 1, 2 }, Array.ConvertAll(objects, o => o.id));
            Assert.Equal(-1, objId);

            // a full reply says more follows, and the next call goes on from the id given back
            objId = 0;
            Assert.Equal(0, master.readDeviceIdentification(1, 2, ref objId, out objects));
            // Category 2 also reaches ids 3 to 6. Objects 0 to 4 fill the first reply, so objId
            // comes back as 5, the id to continue from.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Array.ConvertAll(objects, o => o.id));
            Assert.Equal(5, objId);
            Assert.Equal(0, master.readDeviceIdentification(1, 2, ref objId, out objects));
            Assert.Equal(new[] { 5, 6 }, Array.ConvertAll(objects, o => o.id));
            Assert.Equal(new string('g', 100), objects[1].data);
            Assert.Equal(-1, objId);

            // an extended stream read skips the ids the table doesn't serve and pages up to 0xFF
            var all = new List<MbusMasterFunctions.DeviceIdObject>();
            objId = 0;
            // A cap of 10 pages keeps a stream that never ends from looping forever.
            for (int page = 0; objId != -1 && page < 10; page++)
            {
                Assert.Equal(0, master.readDeviceIdentification(1, 3, ref objId, out objects));
                all.AddRange(objects);
            }
            // Ids with no table entry between 7 and 0x90 do not appear; only 0x80 and 0x90 follow
            // id 6.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 0x80, 0x90 }, all.ConvertAll(o => o.id));
            Assert.Equal("extended", all[7].data);
            // A 130-character object still comes through whole.
            Assert.Equal(t.DeviceIds[0x90], all[8].data);

            objId = 0x80;
            // Category 4 reads the single object named by objId.
            Assert.Equal(0, master.readDeviceIdentification(1, 4, ref objId, out objects));
            Assert.Equal(0x80, Assert.Single(objects).id);
            Assert.Equal("extended", objects[0].data);
        }

        [Fact]
        public void M17_CustomFunctionReportSlaveId()
        {
            t.SlaveId = "ZT";
            var response = new byte[32];
            // response is passed by ref because the master replaces it with the reply's data, here
            // 4 bytes in place of 32.
            Assert.Equal(0, master.customFunction(1, 0x11, new byte[0], ref response));
            // The reply holds the byte count 3, the id text, and 0xFF because Running is true.
            Assert.Equal(new byte[] { 3, (byte)'Z', (byte)'T', 0xFF }, response);
        }

        [Fact]
        public void M18_LinkSettingsAndCounters()
        {
            var m = new MbusTcpMasterProtocol();
            // Defaults: a 1000 ms timeout, no retries and no poll delay.
            Assert.Equal((1000, 0, 0), (m.timeout, m.retryCnt, m.pollDelay));
            m.timeout = 200;
            m.retryCnt = 2;
            Assert.Equal(0, m.setPollDelay(150));
            Assert.Equal((200, 2, 150), (m.getTimeout(), m.getRetryCnt(), m.pollDelay));
            // A timeout of 0 and 11 retries are both out of range, and the rejected setters leave
            // the earlier values in place.
            Assert.Equal(Errors.FTALK_ILLEGAL_ARGUMENT_ERROR, m.setTimeout(0));
            Assert.Equal(Errors.FTALK_ILLEGAL_ARGUMENT_ERROR, m.setRetryCnt(11));
            Assert.Equal((200, 2), (m.timeout, m.retryCnt));

            m.port = (short)port;
            Assert.Equal(0, m.openProtocol("127.0.0.1"));
            // no table at slave address 9: the request is tried three times after the poll delay
            var watch = Stopwatch.StartNew();
            // With retryCnt 2 the request goes out three times, each waiting the 200 ms timeout,
            // plus the 150 ms poll delay, so at least 700 ms pass.
            Assert.Equal(Errors.FTALK_REPLY_TIMEOUT_ERROR, m.readMultipleRegisters(9, 1, new short[1]));
            Assert.InRange(watch.ElapsedMilliseconds, 700, 5000);
            Assert.Equal(0, m.readMultipleRegisters(1, 1, new short[1]));
            // Both requests were counted, but only the second as a success.
            Assert.Equal((2, 1), (m.getTotalCounter(), m.getSuccessCounter()));
            m.resetTotalCounter();
            m.resetSuccessCounter();
            Assert.Equal((0, 0), (m.getTotalCounter(), m.getSuccessCounter()));
            m.Dispose();
        }

        [Fact]
        public void M19_ErrorCodesTextsAndVersion()
        {
            var closed = new MbusTcpMasterProtocol();
            // A master that was never opened fails a job with a state error rather than
            // connecting.
            Assert.Equal(Errors.FTALK_ILLEGAL_STATE_ERROR, closed.readCoils(1, 1, new bool[1]));
            closed.port = (short)Net.FreePort();
            // A port freshly found free has no listener, so the connect fails and the master stays
            // closed.
            Assert.Equal(Errors.FTALK_TCPIP_CONNECT_ERR, closed.openProtocol("127.0.0.1"));
            Assert.False(closed.isOpen());
            closed.Dispose();

            // 126 registers is one more than the 125 a single read allows, and an empty array is
            // rejected too.
            Assert.Equal(Errors.FTALK_ILLEGAL_ARGUMENT_ERROR, master.readMultipleRegisters(1, 1, new short[126]));
            Assert.Equal(Errors.FTALK_ILLEGAL_ARGUMENT_ERROR, master.readCoils(1, 1, new bool[0]));
            t.Refuse = true;
            // With Refuse set, the table returns false, which comes back to the master as an
            // illegal data address exception.
            Assert.Equal(Errors.FTALK_MBUS_ILLEGAL_ADDRESS_RESPONSE, master.readMultipleRegisters(1, 1, new short[1]));
            var response = new byte[8];
            Assert.Equal(Errors.FTALK_MBUS_ILLEGAL_FUNCTION_RESPONSE, master.customFunction(1, 0x41, new byte[] { 1 }, ref response));
            // On an exception reply the response array is replaced by an empty one.
            Assert.Empty(response);
            master.timeout = 100;
            // No table is registered at address 7, so the request times out after 100 ms.
            Assert.Equal(Errors.FTALK_REPLY_TIMEOUT_ERROR, master.writeCoil(7, 1, true));

            string timeoutText = Errors.getBusProtocolErrorText(Errors.FTALK_REPLY_TIMEOUT_ERROR);
            Assert.False(string.IsNullOrEmpty(timeoutText));
            Assert.NotEqual(timeoutText, Errors.getBusProtocolErrorText(Errors.FTALK_MBUS_ILLEGAL_ADDRESS_RESPONSE));
            Assert.False(string.IsNullOrEmpty(MbusMasterFunctions.getPackageVersion()));
        }

        private static byte[] Bytes(short[] regs)
        {
            // Copies the registers' bytes in memory order, two bytes per short, in host byte
            // order.
            var bytes = new byte[regs.Length * 2];
            Buffer.BlockCopy(regs, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
