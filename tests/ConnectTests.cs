using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using JALMENO.ModbusOPC;
using Xunit;

namespace JALMENO.ModbusOPC.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectWhereNothingListensThrowsAndStaysDisconnected()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new OPCServer("plc", "127.0.0.1", port, 100, new List<OpcItem>());

            var ex = Assert.Throws<Exception>(() => server.Connect());

            Assert.StartsWith("【plc】127.0.0.1连接失败，", ex.Message);
            Assert.False(server.Connected);
        }
    }
}
