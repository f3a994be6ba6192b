/*
 * Connects one OPCServer to a Modbus device with five Write items and five Read items, writes a
 * fixed value through each Write item and reads it straight back through the same item, then
 * leaves the server's poll thread printing change events until Main stops it with Release. The
 * exit code is 1 only when Connect fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALMENO.ModbusOPC;

namespace JALMENO.ModbusOPC.Example
{
    /// <summary>
    /// Writes a value to each Write item, reads it back, and prints the changes that the poll
    /// loop sees on the Read items at the same addresses until Enter or the end of input.
    /// Usage: dotnet run --project example -- [ip] [port]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // The holding-register items sit at 0, 1–2, 3–6 and 7–9 so that none overlaps. The
            // float at 1 takes two registers, as ModbusClient's float conversion gives two, and
            // the seven-character name fits in four at two characters a register.
            var writes = new (OpcItem item, object value)[]
            {
                (Item("Speed", ItemValueType.INT, RegisterType.Holdingregisters, 0, 1, ItemType.Write), (short)1500),
                (Item("Temperature", ItemValueType.REAL, RegisterType.Holdingregisters, 1, 1, ItemType.Write), 36.6f),
                (Item("Name", ItemValueType.String, RegisterType.Holdingregisters, 3, 4, ItemType.Write), "PUMP-01"),
                (Item("Levels", ItemValueType.INT, RegisterType.Holdingregisters, 7, 3, ItemType.Write), new short[] { 10, 20, 30 }),
                (Item("Running", ItemValueType.BOOL, RegisterType.Coils, 0, 1, ItemType.Write), true)
            };
            var items = writes.Select(w => w.item).ToList();
            // Each Read item takes the address of a Write item in the read-only table beside it.
            // It therefore changes only on a device that copies holding registers to input
            // registers and coils to discrete inputs, as the test device does.
            items.Add(Item("Speed.In", ItemValueType.INT, RegisterType.Inputregisters, 0, 1, ItemType.Read));
            items.Add(Item("Temperature.In", ItemValueType.REAL, RegisterType.Inputregisters, 1, 1, ItemType.Read));
            items.Add(Item("Name.In", ItemValueType.String, RegisterType.Inputregisters, 3, 4, ItemType.Read));
            items.Add(Item("Levels.In", ItemValueType.INT, RegisterType.Inputregisters, 7, 3, ItemType.Read));
            items.Add(Item("Running.In", ItemValueType.BOOL, RegisterType.Discreteinputs, 0, 1, ItemType.Read));

            // Without arguments, OPCServer's own defaults: 127.0.0.1, port 502.
            var ip = args.Length > 0 ? args[0] : "127.0.0.1";
            // A port argument that is not a number throws FormatException here, outside the try
            // below.
            var port = args.Length > 1 ? int.Parse(args[1]) : 502;
            var server = new OPCServer("PLC", ip, port, 500, items) { SlaveId = 1 };
            server.OnDataChanged += (sender, e) => Console.WriteLine($"changed: {e.ServerName} {e.ItemName} = {string.Join(", ", e.States)}");
            try
            {
                // Connect throws when the device does not answer; the message is printed and the
                // process exits with 1.
                server.Connect();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            foreach (var (item, value) in writes)
            {
                server.Write(item, value);
                Console.WriteLine($"wrote {item.ItemName} = {Show(value)}, read back {Show(server.Read(item))}");
            }
            Console.WriteLine("Polling; press Enter to stop.");
            Console.ReadLine();
            // Release stops the poll, so no further events print after this point.
            server.Release();
            return 0;
        }

        private static OpcItem Item(string name, ItemValueType valueType, RegisterType registerType, int address, int count, ItemType itemType)
        {
            return new OpcItem { ItemName = name, ItemValueType = valueType, RegisterType = registerType, StartAddress = address, ItemCount = count, ItemType = itemType };
        }

        private static string Show(object value)
        {
            // A string is not an Array, so "PUMP-01" prints whole, while short[] {10, 20, 30}
            // prints as "10, 20, 30".
            return value is Array array ? string.Join(", ", array.Cast<object>()) : value.ToString();
        }
    }
}
