/*
 * Exposes two fixed arrays as the data of slave address 1 and serves them over Modbus/TCP. Program
 * registers the table, prints the master's address on each poll, starts the server and then drives
 * it by calling serverLoop on the main thread. The loop runs until Ctrl+C or a nonzero result. The
 * table's overrides move values in and out of the arrays, mapping reference n to index n - 1.
 */
using System;
using ZenveTro.Modbus.Slave;

// Serves slave address 1 over Modbus/TCP: ten holding registers and ten coils, references 1 to 10.
// Usage: SlaveExample PORT [HOST]   (HOST defaults to 127.0.0.1; Ctrl+C stops)
class ExampleTable : MbusDataTableInterface
{
    private readonly short[] registers = new short[10];
    private readonly bool[] coils = new bool[10];

    // Copies between the table and a request's values; false (an exception reply) outside the table.
    private static bool Transfer<T>(T[] table, int startRef, T[] values, bool write)
    {
        // For example, startRef 9 with 2 values uses indices 8 and 9, and 8 + 2 = 10 fits.
        // startRef 10 with 2 values gives 11 > 10 and is refused, as is reference 0.
        if (startRef < 1 || startRef - 1 + values.Length > table.Length)
            return false;
        if (write)
            Array.Copy(values, 0, table, startRef - 1, values.Length);
        else
            Array.Copy(table, startRef - 1, values, 0, values.Length);
        return true;
    }

    protected override bool readHoldingRegistersTable(int startRef, short[] regArr) => Transfer(registers, startRef, regArr, false);
    protected override bool writeHoldingRegistersTable(int startRef, short[] regArr) => Transfer(registers, startRef, regArr, true);
    protected override bool readCoilsTable(int startRef, bool[] bitArr) => Transfer(coils, startRef, bitArr, false);
    protected override bool writeCoilsTable(int startRef, bool[] bitArr) => Transfer(coils, startRef, bitArr, true);
}

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("Usage: SlaveExample PORT [HOST]");
            return 2;
        }
        var table = new ExampleTable();
        var slave = new MbusTcpSlaveProtocol();
        slave.port = int.Parse(args[0]);
        slave.hostName = args.Length > 1 ? args[1] : "127.0.0.1";
        slave.addDataTable(1, table);
        slave.pollEvent += (sender, e) => Console.WriteLine("Polled by " + e.ipAddr);

        int result = slave.startupServer();
        if (result != 0)
        {
            Console.Error.WriteLine("Startup failed: " + BusProtocolErrors.getBusProtocolErrorText(result));
            return 1;
        }
        Console.WriteLine("Serving slave 1 on " + slave.hostName + ":" + slave.port + ", Ctrl+C stops");
        bool stop = false;
        // Setting e.Cancel keeps the process alive, so the loop ends and the server is shut down
        // before Main returns.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };
        while (!stop && slave.serverLoop() == 0)
        {
        }
        slave.shutdownServer();
        slave.Dispose();
        // Keeps the table reachable up to this point, after the server has been disposed.
        GC.KeepAlive(table);
        return 0;
    }
}
