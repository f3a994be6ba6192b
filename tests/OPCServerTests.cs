/*
 * Checks OPCServer with no device behind it: a failed Connect, the clamping of the update rate
 * given to the constructor, and how the item list fills the lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JALMENO.ModbusOPC.Tests
{
    public class OPCServerTests
    {
        [Fact]
        public void ConnectWhereNothingListensThrowsAndStaysDisconnected()
        {
            // FreePort gives a port that was just released, so nothing is expected to listen there
            // and Connect fails.
            var server = new OPCServer("plc", "127.0.0.1", Plc.FreePort(), 100, new List<OpcItem>());

            var ex = Assert.Throws<Exception>(() => server.Connect());

            Assert.StartsWith("【plc】127.0.0.1连接失败，", ex.Message);
            Assert.False(server.Connected);
        }

        [Fact]
        public void UpdateRateIsHeldBetweenTenAndTenThousandMilliseconds()
        {
            // 5 rises to 10 and 20000 falls to 10000, while 500 stays; a null item list is
            // accepted.
            Assert.Equal(10, new OPCServer("plc", "127.0.0.1", 502, 5, null).UpdateRate);
            Assert.Equal(10000, new OPCServer("plc", "127.0.0.1", 502, 20000, null).UpdateRate);
            Assert.Equal(500, new OPCServer("plc", "127.0.0.1", 502, 500, null).UpdateRate);
        }

        [Fact]
        public void OpcItemsFillTheLookupsAndMonitorOnlyReadItems()
        {
            var items = new List<OpcItem>
            {
                new OpcItem { ItemName = "in", ItemType = ItemType.Read, Value = 3 },
                new OpcItem { ItemName = "out", ItemType = ItemType.Write }
            };

            var server = new OPCServer("plc", "127.0.0.1", 502, 100, items);

            Assert.Equal(new[] { "in", "out" }, server.ItemDic.Keys.ToArray());
            Assert.Equal(new object[] { 3, null }, server.ItemValue.Values.ToArray());
            // Only the Read item is expected here. ItemValue starts from each item's Value, null
            // where none is set.
            Assert.Equal(new[] { items[0] }, server.MoniterItems);
        }
    }
}
