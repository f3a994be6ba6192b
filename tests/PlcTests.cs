/*
 * Drives OPCServer against a live plc.py that xUnit starts once for the whole class through the
 * Plc fixture; the restart test is the exception and runs its own. Each test builds its servers
 * through Connect, which sets a 20 ms poll and queues every OnDataChanged event. Notified and
 * Plc.WaitFor then check that queue until the poll thread has delivered what the test expects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using EasyModbus;
using Xunit;

namespace JALMENO.ModbusOPC.Tests
{
    /// <summary>
    /// OPCServer against stubs/plc.py; each test keeps to its own addresses of the shared stand-in.
    /// </summary>
    public class PlcTests : IClassFixture<Plc>
    {
        private readonly Plc plc;
        /// <summary>
        /// xUnit makes a new PlcTests for each test, so this queue holds only the current test's
        /// events, from every server it connects. It is concurrent because the poll threads enqueue
        /// while the test reads.
        /// </summary>
        private readonly ConcurrentQueue<DataChangedEventArgs> events = new ConcurrentQueue<DataChangedEventArgs>();

        public PlcTests(Plc plc)
        {
            this.plc = plc;
        }

        private static OpcItem Item(string name, ItemValueType valueType, RegisterType registerType, int address, int count = 1,
            ItemType itemType = ItemType.Read, ModbusClient.RegisterOrder order = ModbusClient.RegisterOrder.LowHigh)
        {
            return new OpcItem { ItemName = name, ItemValueType = valueType, RegisterType = registerType, StartAddress = address, ItemCount = count, ItemType = itemType, Order = order };
        }

        private OPCServer Connect(int port, params OpcItem[] items)
        {
            var server = new OPCServer("plc", "127.0.0.1", port, 20, items.ToList()) { SlaveId = 1 };
            server.OnDataChanged += (sender, e) => events.Enqueue(e);
            server.Connect();
            return server;
        }

        /// <summary>
        /// Equals on the boxed State needs the same type as well as the same value. Notified("in",
        /// 0) matches an int 0 but would not match a short 0.
        /// </summary>
        private bool Notified(string itemName, object value)
        {
            return events.Any(e => e.ItemName == itemName && e.State.Equals(value));
        }

        [Fact]
        public void PollNotifiesEachChangeOnce()
        {
            var output = Item("out", ItemValueType.INT, RegisterType.Holdingregisters, 100, itemType: ItemType.Write);
            // 'far' reads five registers from 999, past the end, as
            // ReadPastTheBlockThrowsNamingTheItem shows for 998. The other items must still be
            // notified, so one failing item does not stop the poll.
            var server = Connect(plc.Port,
                Item("far", ItemValueType.INT, RegisterType.Holdingregisters, 999, 5),
                Item("in", ItemValueType.INT, RegisterType.Inputregisters, 100),
                Item("arr", ItemValueType.INT, RegisterType.Holdingregisters, 101, 3),
                output);

            // The first poll reports each item's starting value, 0 here, as a change.
            Assert.True(Plc.WaitFor(() => Notified("in", 0) && Notified("arr", 0)));
            var array = events.First(e => e.ItemName == "arr");
            Assert.Equal("plc", array.ServerName);
            Assert.Equal(new object[] { 0, 0, 0 }, array.States);

            // Writing holding register 100 shows up on input register 100 of the device.
            server.Write(output, 7);
            Assert.True(Plc.WaitFor(() => Notified("in", 7)));
            // About ten more 20 ms poll periods, so a repeated notification would have time to
            // appear.
            Thread.Sleep(200);
            server.Release();
            // 7 is reported once, and 'arr', which never changes, is reported only for its first
            // value.
            Assert.Single(events, e => e.ItemName == "in" && e.State.Equals(7));
            Assert.Single(events, e => e.ItemName == "arr");
        }

        [Fact]
        public void WriteThenReadGivesBackTheValueInEveryTableAndType()
        {
            var highLow = ModbusClient.RegisterOrder.HighLow;
            // The write and read items of a case may differ in table and count. dint and bits read
            // back through the read-only tables, and text is read with three registers because
            // five characters at two a register take three. The double 3.5 comes back as the float
            // 3.5f.
            var cases = new (OpcItem write, OpcItem read, object value, object expected)[]
            {
                (Item("int", ItemValueType.INT, RegisterType.Holdingregisters, 200, itemType: ItemType.Write),
                    Item("int", ItemValueType.INT, RegisterType.Holdingregisters, 200), -5, -5),
                (Item("dint", ItemValueType.DINT, RegisterType.Holdingregisters, 210, 2, ItemType.Write),
                    Item("dint", ItemValueType.DINT, RegisterType.Inputregisters, 210, 2), new[] { 100000, -2 }, new object[] { 100000, -2 }),
                (Item("real", ItemValueType.REAL, RegisterType.Holdingregisters, 220, itemType: ItemType.Write, order: highLow),
                    Item("real", ItemValueType.REAL, RegisterType.Holdingregisters, 220, order: highLow), 3.5, 3.5f),
                (Item("text", ItemValueType.String, RegisterType.Holdingregisters, 230, itemType: ItemType.Write),
                    Item("text", ItemValueType.String, RegisterType.Holdingregisters, 230, 3), "Hello", "Hello"),
                (Item("coil", ItemValueType.BOOL, RegisterType.Coils, 240, itemType: ItemType.Write),
                    Item("coil", ItemValueType.BOOL, RegisterType.Coils, 240), true, true),
                (Item("bits", ItemValueType.BOOL, RegisterType.Coils, 250, 3, ItemType.Write),
                    Item("bits", ItemValueType.BOOL, RegisterType.Discreteinputs, 250, 3), new[] { true, false, true }, new object[] { true, false, true }),
            };
            // Only the write items are given to the server; the read items go straight to Read.
            var server = Connect(plc.Port, cases.Select(c => c.write).ToArray());

            foreach (var c in cases)
            {
                Assert.True(server.Write(c.write, c.value));
                Assert.Equal(c.expected, server.Read(c.read));
            }
            // Callers on several threads at once each get the client to themselves.
            var parallel = new ParallelOptions { MaxDegreeOfParallelism = 8 };
            // Ten thousand reads on up to eight threads cycle through the six cases, so a reply
            // that went to the wrong caller would fail an Assert.Equal.
            Parallel.For(0, 10000, parallel, i => Assert.Equal(cases[i % cases.Length].expected, server.Read(cases[i % cases.Length].read)));
            server.Release();
        }

        [Fact]
        public void WriteRefusalsThrowAndLeaveTheDeviceUnchanged()
        {
            var array = Item("arr", ItemValueType.INT, RegisterType.Holdingregisters, 300, 3, ItemType.Write);
            var input = Item("ir", ItemValueType.INT, RegisterType.Inputregisters, 303, itemType: ItemType.Write);
            var discrete = Item("di", ItemValueType.BOOL, RegisterType.Discreteinputs, 304, itemType: ItemType.Write);
            var server = Connect(plc.Port, array, input, discrete);

            // Two values for a three-value item must throw, and so must any write to input
            // registers or discrete inputs.
            Assert.Throws<Exception>(() => server.Write(array, new short[] { 1, 2 }));
            Assert.Throws<Exception>(() => server.Write(input, 9));
            Assert.Throws<Exception>(() => server.Write(discrete, true));

            // Holding registers 300 to 303 read as zero and coil 304 reads as false, so none of
            // the refused writes changed those addresses.
            Assert.Equal(new object[] { 0, 0, 0, 0 }, server.Read(Item("check", ItemValueType.INT, RegisterType.Holdingregisters, 300, 4)));
            Assert.Equal(false, server.Read(Item("check", ItemValueType.BOOL, RegisterType.Coils, 304)));
            server.Release();
        }

        [Fact]
        public void ReadPastTheBlockThrowsNamingTheItem()
        {
            var server = Connect(plc.Port);

            // The item is not among the server's items; Read still accepts it, and the error
            // message names it.
            var ex = Assert.Throws<Exception>(() => server.Read(Item("far", ItemValueType.INT, RegisterType.Holdingregisters, 998, 5)));

            Assert.Contains("far", ex.Message);
            server.Release();
        }

        [Fact]
        public void PollReopensTheLinkAfterThePlcRestarts()
        {
            // A private device, so stopping it leaves the shared fixture running for the other
            // tests.
            using (var own = new Plc())
            {
                var output = Item("out", ItemValueType.INT, RegisterType.Holdingregisters, 0, itemType: ItemType.Write);
                var server = Connect(own.Port, Item("in", ItemValueType.INT, RegisterType.Holdingregisters, 0), output);
                Assert.True(Plc.WaitFor(() => Notified("in", 0)));

                own.Stop();
                // The poll notices the lost link and clears Connected. It then reopens the link by
                // itself once plc.py listens again on the same port.
                Assert.True(Plc.WaitFor(() => !server.Connected));
                own.Start();
                Assert.True(Plc.WaitFor(() => server.Connected));

                server.Write(output, 5);
                Assert.True(Plc.WaitFor(() => Notified("in", 5)));

                // Connecting again closes the earlier link.
                server.Connect();
                // Entries whose remote end is the device port are this process's client sockets
                // only. Exactly one means the second Connect closed the first link.
                Assert.Single(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                    c => c.RemoteEndPoint.Port == own.Port && c.State == TcpState.Established);
                server.Release();
            }
        }

        [Fact]
        public void ReleaseEndsTheNotifications()
        {
            var output = Item("out", ItemValueType.INT, RegisterType.Holdingregisters, 400, itemType: ItemType.Write);
            var server = Connect(plc.Port, Item("in", ItemValueType.INT, RegisterType.Holdingregisters, 400));
            Assert.True(Plc.WaitFor(() => Notified("in", 0)));

            server.Release();
            // A second server writes 8 at address 400 while the released one stays idle; 1500 ms
            // covers about 75 of the poll periods the released server would have used.
            var other = Connect(plc.Port, output);
            other.Write(output, 8);
            Thread.Sleep(1500);
            other.Release();

            Assert.False(Notified("in", 8));

            // Connect after Release polls again.
            server.Connect();
            // The value went from 0 to 8 while the server was released, so the resumed poll
            // reports it.
            Assert.True(Plc.WaitFor(() => Notified("in", 8)));
            server.Release();
        }

        [Fact]
        public void ReplacingOpcItemsDuringAPollKeepsThePollRunning()
        {
            var output = Item("out", ItemValueType.INT, RegisterType.Holdingregisters, 500, itemType: ItemType.Write);
            // Twenty read items share address 500, plus the output. The list is then replaced a
            // hundred times, 5 ms apart, while the 20 ms poll runs over it.
            var items = Enumerable.Range(0, 20).Select(i => Item("in" + i, ItemValueType.INT, RegisterType.Holdingregisters, 500)).Append(output).ToList();
            var server = Connect(plc.Port, items.ToArray());

            for (int i = 0; i < 100; i++)
            {
                server.OpcItems = items.ToList();
                Thread.Sleep(5);
            }
            server.Write(output, 6);

            // in19 is the last read item, so its notification shows the poll thread kept running
            // through the replacements.
            Assert.True(Plc.WaitFor(() => Notified("in19", 6)));
            server.Release();
        }
    }
}
