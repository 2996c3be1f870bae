/*
 * Each test starts a slave through SlaveRunner on a loopback port and connects a master to it with
 * Net.Open. The tests then check return codes, connection events, counters and the state that
 * TestTable records. Slave calls report errors as negated codes from the slave's
 * BusProtocolErrors, while master calls return the positive codes from the master's own error
 * class. WaitFor lets a test wait for work done on the slave's own threads.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZenveTro.Modbus.Master;
using ZenveTro.Modbus.Slave;
using Errors = ZenveTro.Modbus.Slave.BusProtocolErrors;
using MasterErrors = ZenveTro.Modbus.Master.BusProtocolErrors;

namespace ZenveTro.Modbus.Tests
{
    // The slave library's jobs over Modbus/TCP, driven by the master library.
    public class SlaveTests
    {
        /// <summary>
        /// Polls up to 100 times with 20 ms sleeps, about two seconds in all, then evaluates the
        /// condition once more so the result reflects the state after the last sleep.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void S1_TcpSlaveServesAndReportsConnections()
        {
            var slave = new MbusTcpSlaveProtocol();
            var events = new ConcurrentQueue<string>();
            bool accept = true;
            // The handler's return value decides whether the connection is accepted. It reads the
            // captured local, so setting accept to false later affects only connections made after
            // that point.
            slave.connectEvent += (s, e) => { events.Enqueue("connect " + e.ipAddr); return accept; };
            slave.disconnectEvent += (s, e) => events.Enqueue("disconnect " + e.ipAddr);
            slave.pollEvent += (s, e) => events.Enqueue("poll " + e.ipAddr);
            // 300 ms keeps the idle drop checked below well inside WaitFor's two-second window.
            Assert.Equal(0, slave.setConnectionTimeOut(300));
            Assert.Equal(300, slave.getConnectionTimeOut());
            Assert.False(slave.isStarted());

            using (var runner = SlaveRunner.Ip(slave, out int port))
            {
                Assert.True(slave.isStarted());
                Assert.Equal(port, slave.port);
                // A second startup while serving is rejected with a negated code rather than
                // rebinding.
                Assert.Equal(-Errors.FTALK_PORT_ALREADY_OPEN, slave.startupServer("127.0.0.1"));
                // The port cannot change while the server is started, even though setPort is a
                // plain setter call.
                Assert.Equal(-Errors.FTALK_ILLEGAL_STATE_ERROR, slave.setPort(port + 1));

                var master = Net.Open<MbusTcpMasterProtocol>(port);
                Assert.Equal(0, master.writeCoil(1, 1, true));
                // the connection timeout passes without a request: the slave drops the master
                Assert.True(WaitFor(() => events.Count == 3));
                // One poll, for the single writeCoil, sits between the connect and the disconnect.
                Assert.Equal(new[] { "connect 127.0.0.1", "poll 127.0.0.1", "disconnect 127.0.0.1" }, events.ToArray());
                // After the slave has dropped the connection, the master's next request fails.
                Assert.Equal(MasterErrors.FTALK_CONNECTION_WAS_CLOSED, master.writeCoil(1, 1, true));
                master.Dispose();

                accept = false;
                master = Net.Open<MbusTcpMasterProtocol>(port);
                // With the handler returning false, the connection is closed before the request
                // reaches the table, so coil 2 stays unset.
                Assert.Equal(MasterErrors.FTALK_CONNECTION_WAS_CLOSED, master.writeCoil(1, 2, true));
                Assert.False(runner.Table.Coils[2]);
                master.Dispose();

                slave.shutdownServer();
                Assert.False(slave.isStarted());
                // The loop cannot run again after shutdownServer.
                Assert.Equal(-Errors.FTALK_ILLEGAL_STATE_ERROR, slave.serverLoop());
            }

            // all interfaces when no host is given
            var any = new MbusTcpSlaveProtocol { port = Net.FreePort() };
            // A null host binds every interface and returns 0.
            Assert.Equal(0, any.startupServer(null));
            any.Dispose();
        }

        [Fact]
        public void S6_DataTablesSeeTheMasterAndCanRefuse()
        {
            using var runner = SlaveRunner.Ip(new MbusTcpSlaveProtocol(), out int port);
            using var master = Net.Open<MbusTcpMasterProtocol>(port);
            var t = runner.Table;
            Assert.Equal(0, master.writeSingleRegister(1, 1, (short)1));
            // The first request's info is kept so its transaction id can be compared with the next
            // one: each MBAP request carries a new id.
            var first = t.LastInfo.Value;
            Assert.Equal(0, master.readMultipleRegisters(1, 1, new short[1]));
            var info = t.LastInfo.Value;
            Assert.Equal(MasterInfo.ProtocolType.TCP, info.protocol);
            Assert.Equal(1, info.slaveAddr);
            Assert.Equal("127.0.0.1", info.connection);
            Assert.NotEqual(first.transactionId, info.transactionId);

            t.SlaveId = "X";
            t.Running = false;
            var response = new byte[8];
            // Function 0x11 (report slave id) replaces the passed array through ref. The expected
            // reply is byte count 2, the id 'X', then the run indicator 0x00 because Running is
            // false.
            Assert.Equal(0, master.customFunction(1, 0x11, new byte[0], ref response));
            Assert.Equal(new byte[] { 2, (byte)'X', 0x00 }, response);

            // a table method returning false is an exception reply
            t.Refuse = true;
            Assert.Equal(MasterErrors.FTALK_MBUS_ILLEGAL_ADDRESS_RESPONSE, master.writeCoil(1, 1, true));
            Assert.Equal(MasterErrors.FTALK_MBUS_ILLEGAL_ADDRESS_RESPONSE, master.readFileRecord(1, 6, 1, 0, new short[1]));
            // a count beyond one frame is refused by the slave too (0x03)
            Assert.Equal(MasterErrors.FTALK_MBUS_ILLEGAL_VALUE_RESPONSE,
                master.customFunction(1, 0x03, new byte[] { 0, 0, 0, 126 }, ref response));
        }

        [Fact]
        public void S7_MasterTimeoutAndCounters()
        {
            var slave = new MbusTcpSlaveProtocol();
            // With no request for this many milliseconds, the slave reports the connection as
            // inactive and the table counts one timeout.
            slave.timeout = 300;
            Assert.Equal(300, slave.timeout);
            using var runner = SlaveRunner.Ip(slave, out int port);
            using var master = Net.Open<MbusTcpMasterProtocol>(port);
            Assert.Equal(0, master.writeCoil(1, 1, true));
            Assert.True(slave.getConnectionStatus());

            Assert.True(WaitFor(() => !slave.getConnectionStatus()));
            // Gives the slave time to report the timeout before the count is read.
            Thread.Sleep(500);
            Assert.Equal(1, runner.Table.TimeOuts);
            Assert.Equal(0, master.writeCoil(1, 1, true));
            Assert.True(slave.getConnectionStatus());

            // After the reset, one refused and one accepted write give a total of 2 and a success
            // count of 1. A refused request counts in the total only.
            slave.resetTotalCounter();
            slave.resetSuccessCounter();
            runner.Table.Refuse = true;
            Assert.NotEqual(0, master.writeCoil(1, 1, true));
            runner.Table.Refuse = false;
            Assert.Equal(0, master.writeCoil(1, 1, true));
            Assert.Equal((2, 1), (slave.getTotalCounter(), slave.getSuccessCounter()));
        }

        [Fact]
        public void S8_ErrorsAndVersion()
        {
            // The text lookup gives the same text for a negated code as for the positive one.
            string bound = Errors.getBusProtocolErrorText(-Errors.FTALK_PORT_ALREADY_BOUND);
            Assert.Equal(bound, Errors.getBusProtocolErrorText(Errors.FTALK_PORT_ALREADY_BOUND));
            Assert.NotEqual(bound, Errors.getBusProtocolErrorText(-Errors.FTALK_ILLEGAL_STATE_ERROR));
            Assert.False(string.IsNullOrEmpty(MbusSlaveServer.getPackageVersion()));

            // Port 0 lets the OS pick a port. The listener holds it, so the slave's bind to that
            // port fails.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            var slave = new MbusTcpSlaveProtocol { port = ((IPEndPoint)busy.LocalEndpoint).Port };
            Assert.Equal(-Errors.FTALK_PORT_ALREADY_BOUND, slave.startupServer("127.0.0.1"));
            Assert.False(slave.isStarted());
            busy.Stop();
            slave.Dispose();
        }
    }
}
