/*
 * Shared test scaffolding. TestTable holds slave data in plain arrays and dictionaries that tests
 * read and set directly. SlaveRunner registers that table with a slave server, starts the server
 * and spins serverLoop on a background thread. Net picks a free loopback port and opens a master
 * on it. Socat creates linked pseudo-terminals that stand in for a serial cable. In MasterTests a
 * SlaveRunner is built through Ip, a master is opened on the same port with Net.Open, and the
 * master is disposed before the runner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZenveTro.Modbus.Slave;

namespace ZenveTro.Modbus.Tests
{
    // A data table as a library caller writes one: arrays indexed by the reference the slave is given.
    public class TestTable : MbusDataTableInterface
    {
        /// <summary>
        /// Arrays are indexed by the reference exactly as the slave passes it, with no offset, so
        /// reference 1 is index 1 and index 0 is reachable only if the slave passes 0.
        /// </summary>
        public readonly short[] Holding = new short[10000];
        public readonly short[] Input = new short[10000];
        public readonly int[] Enron = new int[8000];
        public readonly bool[] Coils = new bool[10000];
        public readonly bool[] Discretes = new bool[10000];
        /// <summary>
        /// Keyed by (file number, record number), one short per record.
        /// </summary>
        public readonly Dictionary<(int, int), short> Records = new Dictionary<(int, int), short>();
        public readonly Dictionary<int, string> DeviceIds = new Dictionary<int, string>();
        public byte ExceptionStatus;
        public string SlaveId;
        public bool Running = true;
        /// <summary>
        /// Tests set this on their own thread while the runner's thread runs the server. When true,
        /// every array transfer and file record request reports failure.
        /// </summary>
        public volatile bool Refuse;
        public int TimeOuts;
        /// <summary>
        /// Every array transfer records the requesting master here, even when the request is then
        /// refused.
        /// </summary>
        public MasterInfo? LastInfo;

        private bool Transfer<T>(T[] table, int startRef, T[] values, bool write)
        {
            LastInfo = getMasterInfo();
            // For example, Enron has 8000 entries, so startRef 7999 with 2 values gives 8001 >
            // 8000 and is refused.
            if (Refuse || startRef + values.Length > table.Length)
                return false;
            if (write)
                Array.Copy(values, 0, table, startRef, values.Length);
            else
                Array.Copy(table, startRef, values, 0, values.Length);
            return true;
        }

        protected override bool readHoldingRegistersTable(int startRef, short[] regArr) => Transfer(Holding, startRef, regArr, false);
        protected override bool writeHoldingRegistersTable(int startRef, short[] regArr) => Transfer(Holding, startRef, regArr, true);
        protected override bool readInputRegistersTable(int startRef, short[] regArr) => Transfer(Input, startRef, regArr, false);
        protected override bool readEnronRegistersTable(int startRef, int[] regArr) => Transfer(Enron, startRef, regArr, false);
        protected override bool writeEnronRegistersTable(int startRef, int[] regArr) => Transfer(Enron, startRef, regArr, true);
        protected override bool readCoilsTable(int startRef, bool[] bitArr) => Transfer(Coils, startRef, bitArr, false);
        protected override bool writeCoilsTable(int startRef, bool[] bitArr) => Transfer(Coils, startRef, bitArr, true);
        protected override bool readInputDiscretesTable(int startRef, bool[] bitArr) => Transfer(Discretes, startRef, bitArr, false);

        protected override bool readFileRecord(int refType, int fileNo, int startRef, short[] regArr)
        {
            // Records never written read as 0, because TryGetValue sets the out value to default
            // when the key is missing.
            for (int i = 0; i < regArr.Length; i++)
                Records.TryGetValue((fileNo, startRef + i), out regArr[i]);
            // regArr is filled first, so a refused read still hands back values. Any reference
            // type other than 6 reports failure.
            return refType == 6 && !Refuse;
        }

        protected override bool writeFileRecord(int refType, int fileNo, int startRef, short[] regArr)
        {
            // Values are stored before refType and Refuse are checked, so a refused write still
            // changes Records.
            for (int i = 0; i < regArr.Length; i++)
                Records[(fileNo, startRef + i)] = regArr[i];
            return refType == 6 && !Refuse;
        }

        protected override byte readExceptionStatus() => ExceptionStatus;
        protected override string reportSlaveId() => SlaveId;
        protected override bool reportRunIndicatorStatus() => Running;
        /// <summary>
        /// Returns null for ids with no entry. MasterTests relies on such ids being left out of the
        /// replies.
        /// </summary>
        protected override string readDeviceIdentification(int objId) => DeviceIds.TryGetValue(objId, out var s) ? s : null;
        protected override void timeOutHandler() => Interlocked.Increment(ref TimeOuts);
    }

    // Runs a started slave's serverLoop on a background thread until Dispose shuts the server down.
    public sealed class SlaveRunner : IDisposable
    {
        public readonly MbusSlaveServer Server;
        public readonly TestTable Table = new TestTable();
        private readonly Thread loop;

        public SlaveRunner(MbusSlaveServer server, Func<int> startup, int slaveAddr = 1)
        {
            Server = server;
            // Registration and startup must both return 0. Otherwise the test fails inside the
            // constructor, before the loop thread exists.
            Assert.Equal(0, server.addDataTable(slaveAddr, Table));
            Assert.Equal(0, startup());
            // Spins until serverLoop returns nonzero. IsBackground stops a loop that never ends
            // from keeping the test process alive.
            loop = new Thread(() => { while (Server.serverLoop() == 0) { } }) { IsBackground = true };
            loop.Start();
        }

        public static SlaveRunner Ip(MbusIpServerBase server, out int port)
        {
            port = Net.FreePort();
            server.port = port;
            server.hostName = "127.0.0.1";
            // Port and host are set before the constructor calls startupServer.
            return new SlaveRunner(server, server.startupServer);
        }

        public void Dispose()
        {
            // Shuts the server down first and then waits up to 5 seconds for the loop thread to
            // leave its loop. It asserts that the thread did so, and only then disposes the
            // server.
            Server.shutdownServer();
            Assert.True(loop.Join(5000));
            Server.Dispose();
        }
    }

    public static class Net
    {
        // A port below 32768 (the master's port is an Int16) that is free for TCP and UDP on loopback.
        public static int FreePort()
        {
            // Tries random ports until one binds on both TCP and UDP. A SocketException, such as
            // for a port already in use, just moves on to another port.
            for (;;)
            {
                // Next excludes its upper bound, so ports run from 20000 to 31999, within the
                // 32767 an Int16 holds.
                int port = Random.Shared.Next(20000, 32000);
                try
                {
                    var tcp = new TcpListener(IPAddress.Loopback, port);
                    tcp.Start();
                    tcp.Stop();
                    // Binding UDP too makes the same port usable by UDP servers as well as TCP
                    // ones.
                    new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Dispose();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public static T Open<T>(int port) where T : ZenveTro.Modbus.Master.MbusIpClientBase, new()
        {
            var master = new T();
            // The cast cannot lose bits for ports from FreePort, which stay below 32000.
            master.port = (short)port;
            Assert.Equal(0, master.openProtocol("127.0.0.1"));
            return master;
        }
    }

    // socat joining two pseudo-terminals A and B, or pseudo-terminal B and another address: a serial cable.
    public sealed class Socat : IDisposable
    {
        public readonly string A, B;
        private readonly Process process;

        public Socat(string other = null)
        {
            // A random eight-character stem in the temp directory gives each instance its own pair
            // of link paths.
            string stem = Path.Combine(Path.GetTempPath(), "mbtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            A = stem + "-a";
            B = stem + "-b";
            // B is always a pty linked at B. The second address is either the caller's socat
            // address or a pty linked at A. When other is given, nothing is created at A.
            var args = "pty,rawer,link=" + B + " " + (other ?? "pty,rawer,link=" + A);
            process = Process.Start(new ProcessStartInfo("socat", args) { UseShellExecute = false });
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for the link files, and checks A only when socat makes it. It
            // fails the test after 5 seconds.
            while (!File.Exists(B) || (other == null && !File.Exists(A)))
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "socat did not start");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            process.Kill();
            // Waits until socat has ended so that Dispose returns only after the process is gone.
            process.WaitForExit();
        }
    }
}
