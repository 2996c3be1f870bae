/*
 * Runs a fixed chain of Modbus jobs on one master link. Each step runs only while every earlier
 * step returned 0, so the first nonzero code skips the remaining jobs and is turned into text for
 * the error message.
 */
using System;
using ZenveTro.Modbus.Master;

// Writes three holding registers and a coil of slave 1 over Modbus/TCP, reads them back and prints them.
// Usage: MasterExample HOST PORT
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: MasterExample HOST PORT");
            // Exit code 2 marks a usage error, 1 a failed protocol call and 0 success.
            return 2;
        }
        using var master = new MbusTcpMasterProtocol();
        // The port field is a short, so a port above 32767 makes short.Parse throw an
        // OverflowException.
        master.port = short.Parse(args[1]);
        short[] registers = new short[3];
        bool[] coils = new bool[2];

        int result = master.openProtocol(args[0]);
        if (result == 0)
            result = master.writeMultipleRegisters(1, 1, new short[] { 10, 20, 30 });
        if (result == 0)
            result = master.writeCoil(1, 2, true);
        if (result == 0)
            result = master.readMultipleRegisters(1, 1, registers);
        if (result == 0)
            result = master.readCoils(1, 1, coils);
        if (result != 0)
        {
            Console.Error.WriteLine("Failed: " + BusProtocolErrors.getBusProtocolErrorText(result));
            return 1;
        }
        Console.WriteLine("Registers 1-3: " + string.Join(", ", registers));
        Console.WriteLine("Coils 1-2: " + string.Join(", ", coils));
        master.closeProtocol();
        return 0;
    }
}
