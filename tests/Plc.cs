/*
 * Starts plc.py as a child process on a port chosen once per instance and waits until the port
 * accepts connections. Stop kills the process, and a later Start brings it back on the same port,
 * which the restart test relies on. WaitFor is the polling helper that the tests use for changes
 * made by OPCServer's poll thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JALMENO.ModbusOPC.Tests
{
    /// <summary>
    /// Runs stubs/plc.py on a port of this machine for as long as a test needs it.
    /// </summary>
    public sealed class Plc : IDisposable
    {
        public int Port { get; } = FreePort();
        private Process process;

        public Plc()
        {
            Start();
        }

        public void Start()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the build output folder until it finds a folder holding stubs/plc.py. If
            // none exists, Parent becomes null at the root and the loop throws
            // NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "plc.py")))
            {
                dir = dir.Parent;
            }
            process = Process.Start("/usr/bin/python3", $"{Path.Combine(dir.FullName, "stubs", "plc.py")} {Port}");
            var deadline = DateTime.Now.AddSeconds(15);
            while (true)
            {
                // Each refused connection is retried after 100 ms. Once 15 seconds pass or python
                // exits, the filter fails and the SocketException reaches the caller.
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect("127.0.0.1", Port);
                        return;
                    }
                }
                catch (SocketException) when (DateTime.Now < deadline && !process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Stop()
        {
            process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The port is free only when checked. The listener is stopped before returning, so another
        /// process could take the port before plc.py binds it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to ten seconds for a condition that the poll thread brings about.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
