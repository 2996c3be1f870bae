/*
 * Runs a master against each transport's slave, or against a hand-built peer, and checks the
 * MasterInfo that the slave's table records. Serial lines use a Socat pty pair: the master opens
 * end A and the slave opens end B. Mixed pairs show that ELAM masters work with RTU slaves. Peer
 * and Background provide TCP and UDP devices that send replies the slave library does not produce:
 * plain ADAM answers and frames with a bad checksum or transaction id.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZenveTro.Modbus.Master;
using ZenveTro.Modbus.Slave;
using Errors = ZenveTro.Modbus.Master.BusProtocolErrors;

namespace ZenveTro.Modbus.Tests
{
    // The other transports: UDP, RTU / ASCII / ELAM over TCP, serial lines over socat pty pairs, the ADAM command.
    public class TransportTests
    {
        // The round trip each transport makes: registers and a coil, written and read back.
        private static void RoundTrip(MbusMasterFunctions master, TestTable t, int slaveAddr = 1)
        {
            // Registers 1 and 2 are written, and Holding[1..3] covers indices 1 and 2, so the
            // table is indexed by register address.
            Assert.Equal(0, master.writeMultipleRegisters(slaveAddr, 1, new short[] { 11, -12 }));
            Assert.Equal(new short[] { 11, -12 }, t.Holding[1..3]);
            // The input register is set in the table directly because a master cannot write input
            // registers.
            t.Input[5] = 99;
            var regs = new short[1];
            Assert.Equal(0, master.readInputRegisters(slaveAddr, 5, regs));
            Assert.Equal(99, regs[0]);
            Assert.Equal(0, master.writeCoil(slaveAddr, 4, true));
            var bits = new bool[2];
            // Reading two coils from 4 gives true for the written coil and false for coil 5, which
            // nothing wrote.
            Assert.Equal(0, master.readCoils(slaveAddr, 4, bits));
            Assert.Equal(new[] { true, false }, bits);
            Assert.Equal(slaveAddr, t.LastInfo.Value.slaveAddr);
        }

        [Fact]
        public void M2_S2_Udp()
        {
            var slave = new MbusUdpSlaveProtocol();
            var polls = new ConcurrentQueue<string>();
            slave.pollEvent += (s, e) => polls.Enqueue(e.ipAddr);
            using var runner = SlaveRunner.Ip(slave, out int port);
            using var master = Net.Open<MbusUdpMasterProtocol>(port);
            Assert.True(master.isOpen());
            RoundTrip(master, runner.Table);
            Assert.Equal(MasterInfo.ProtocolType.UDP, runner.Table.LastInfo.Value.protocol);
            // There is one poll event per request RoundTrip makes: two writes and two reads.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", "127.0.0.1", "127.0.0.1" }, polls.ToArray());
        }

        [Fact]
        public void M3_S3_RtuOverTcp()
        {
            using var master = new MbusRtuOverTcpMasterProtocol();
            // The default port is 1100 before the test sets the runner's port.
            Assert.Equal(1100, master.port);
            using var runner = SlaveRunner.Ip(new MbusRtuOverTcpSlaveProtocol(), out int port);
            master.port = (short)port;
            Assert.Equal(0, master.openProtocol("127.0.0.1"));
            RoundTrip(master, runner.Table);
            Assert.Equal(MasterInfo.ProtocolType.RTU_OVER_TCP, runner.Table.LastInfo.Value.protocol);
        }

        [Fact]
        public void M5_ElamOverTcpTalksToTheRtuOverTcpSlave()
        {
            using var runner = SlaveRunner.Ip(new MbusRtuOverTcpSlaveProtocol(), out int port);
            using var master = new MbusElamOverTcpMasterProtocol();
            // The ELAM master also defaults to port 1100. Here it talks to the RTU-over-TCP slave,
            // and the full round trip succeeds.
            Assert.Equal(1100, master.port);
            master.port = (short)port;
            Assert.Equal(0, master.openProtocol("127.0.0.1"));
            RoundTrip(master, runner.Table);
        }

        [Fact]
        public void M4_AsciiOverTcpThroughASerialConverter()
        {
            int port = Net.FreePort();
            // socat bridges a TCP listener on the port to the pty end B, where the ASCII slave
            // runs.
            using var converter = new Socat("TCP-LISTEN:" + port + ",bind=127.0.0.1,reuseaddr");
            var slave = new MbusAsciiSlaveProtocol();
            using var runner = new SlaveRunner(slave, () => slave.startupServer(converter.B, 9600, 7, 1, 2));
            using var master = new MbusAsciiOverTcpMasterProtocol { port = (short)port };
            // socat may not be listening yet, so opening is retried up to 50 times, 50 ms apart.
            for (int i = 0; i < 50 && master.openProtocol("127.0.0.1") != 0; i++)
                Thread.Sleep(50);
            RoundTrip(master, runner.Table);
            Assert.Equal(MasterInfo.ProtocolType.ASCII, runner.Table.LastInfo.Value.protocol);
            // For a serial slave, the recorded connection is the name of its port.
            Assert.Equal(converter.B, runner.Table.LastInfo.Value.connection);
        }

        [Fact]
        public void M6_S4_SerialRtu()
        {
            using var cable = new Socat();
            var slave = new MbusRtuSlaveProtocol { portName = cable.B, baudRate = 38400, parity = MbusSerialServerBase.SER_PARITY_NONE };
            Assert.Equal(0, slave.setFrameTolerance(20));
            Assert.Equal(0, slave.enableRs485Mode(100));
            // The third argument makes the runner's slave answer at address 3, which RoundTrip
            // then uses.
            using var runner = new SlaveRunner(slave, slave.startupServer, 3);
            using var master = new MbusRtuMasterProtocol();
            Assert.Equal(0, master.enableRs485Mode(100));
            Assert.Equal(0, master.openProtocol(cable.A, 38400, 8, 1, MbusSerialClientBase.SER_PARITY_NONE));
            RoundTrip(master, runner.Table, 3);
            var info = runner.Table.LastInfo.Value;
            // Serial RTU frames have no transaction id, so the recorded id is 0.
            Assert.Equal((MasterInfo.ProtocolType.RTU, cable.B, (short)0), (info.protocol, info.connection, info.transactionId));

            master.closeProtocol();
            Assert.False(master.isOpen());
            // The call without arguments reopens using the port and settings from the earlier
            // open, as the following write shows.
            Assert.Equal(0, master.openProtocol());
            Assert.Equal(0, master.writeSingleRegister(3, 9, (short)9));
            Assert.Equal(9, runner.Table.Holding[9]);
        }

        [Fact]
        public void M7_S5_SerialAscii()
        {
            using var cable = new Socat();
            var slave = new MbusAsciiSlaveProtocol();
            using var runner = new SlaveRunner(slave, () => slave.startupServer(cable.B, 9600, 7, 2, 1));
            using var master = new MbusAsciiMasterProtocol();
            Assert.Equal(0, master.openProtocol(cable.A, 9600, 7, 2, 1));
            RoundTrip(master, runner.Table);
            Assert.Equal(MasterInfo.ProtocolType.ASCII, runner.Table.LastInfo.Value.protocol);
        }

        [Fact]
        public void M8_SerialElamTalksToTheSerialRtuSlave()
        {
            using var cable = new Socat();
            var slave = new MbusRtuSlaveProtocol();
            using var runner = new SlaveRunner(slave, () => slave.startupServer(cable.B, 19200, 8, 1, 2));
            // The port is set by property, so openProtocol needs no arguments.
            using var master = new MbusElamMasterProtocol { portName = cable.A };
            Assert.Equal(0, master.openProtocol());
            RoundTrip(master, runner.Table);
        }

        [Fact]
        public void M20_AdamAsciiCommandOverTcpAndUdp()
        {
            // the I/O module: answers a command "$01M\r" with "!01M\r"
            static byte[] Module(byte[] command) => Encoding.ASCII.GetBytes("!" + Encoding.ASCII.GetString(command, 1, command.Length - 1));

            using var tcpMaster = Net.Open<MbusTcpMasterProtocol>(Peer(Module));
            Assert.Equal(0, tcpMaster.adamSendReceiveAsciiCmd("$01M\r", out string response));
            Assert.Equal("!01M\r", response);

            int port = Net.FreePort();
            using var udpModule = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // The UDP module answers a single datagram and then stops. The second command
            // therefore gets no reply.
            Background(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var command = udpModule.Receive(ref from);
                udpModule.Send(Module(command), from);
            });
            using var udpMaster = Net.Open<MbusUdpMasterProtocol>(port);
            Assert.Equal(0, udpMaster.adamSendReceiveAsciiCmd("#012\r", out response));
            Assert.Equal("!012\r", response);
            udpMaster.timeout = 100;
            // With a 100 ms timeout and no answer, the call returns the reply timeout code and
            // leaves the response empty.
            Assert.Equal(Errors.FTALK_REPLY_TIMEOUT_ERROR, udpMaster.adamSendReceiveAsciiCmd("#013\r", out response));
            Assert.Equal("", response);
        }

        [Fact]
        public void FramingErrorsAndMissingSerialPorts()
        {
            // an RTU reply whose CRC is wrong, an ASCII reply whose LRC is wrong, an MBAP reply with another transaction id
            using var rtu = Net.Open<MbusRtuOverTcpMasterProtocol>(Peer(_ => new byte[] { 1, 3, 2, 0, 5, 0x12, 0x34 }));
            // The same frame is sent back for any request. Its last two bytes are not the CRC of
            // the bytes before them.
            Assert.Equal(Errors.FTALK_CHECKSUM_ERROR, rtu.readMultipleRegisters(1, 1, new short[1]));
            using var ascii = Net.Open<MbusAsciiOverTcpMasterProtocol>(Peer(_ => Encoding.ASCII.GetBytes(":010302000500\r\n")));
            Assert.Equal(Errors.FTALK_CHECKSUM_ERROR, ascii.readMultipleRegisters(1, 1, new short[1]));
            // Echoes the request's first two bytes but adds one to the second (wrapping at 255 by
            // the byte cast), so the MBAP transaction id in the reply no longer matches.
            using var tcp = Net.Open<MbusTcpMasterProtocol>(Peer(q => new byte[] { q[0], (byte)(q[1] + 1), 0, 0, 0, 5, 1, 3, 2, 0, 5 }));
            Assert.Equal(Errors.FTALK_INVALID_MBAP_ID, tcp.readMultipleRegisters(1, 1, new short[1]));

            using var master = new MbusRtuMasterProtocol();
            // A missing serial port gives a positive code for the master and the negated code for
            // the slave.
            Assert.Equal(Errors.FTALK_PORT_NOT_AVAIL, master.openProtocol("/dev/no-such-port", 19200, 8, 1, 2));
            using var slave = new MbusAsciiSlaveProtocol();
            Assert.Equal(-Errors.FTALK_PORT_NOT_AVAIL, slave.startupServer("/dev/no-such-port", 19200, 7, 1, 2));
        }

        // A device of the test's own on a free TCP port: takes one connection and answers each chunk it reads.
        private static int Peer(Func<byte[], byte[]> answer)
        {
            int port = Net.FreePort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                using var client = listener.AcceptTcpClient();
                // The listener stops after the first accept, so each peer serves exactly one
                // connection.
                listener.Stop();
                var stream = client.GetStream();
                var buffer = new byte[300];
                int n;
                // Each read is answered as one request until the master closes the connection and
                // Read returns 0. This relies on each request arriving whole in a single read of
                // at most 300 bytes.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    stream.Write(answer(buffer[..n]));
            });
            return port;
        }

        // Peers run on threads of their own: pool threads may come too late while other tests block theirs.
        private static void Background(ThreadStart peer) => new Thread(peer) { IsBackground = true }.Start();
    }
}
