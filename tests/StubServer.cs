using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HybrisConnect.Tests
{
    /// <summary>
    /// Starts the stand-in server of stubs/BackEndStub on a free localhost port and stops it after the tests.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public string Url { get; }
        private readonly Process process;

        public StubServer()
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped at once so the
            // stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            process = Process.Start(new ProcessStartInfo("dotnet", "BackEndStub.dll --urls " + Url + " --Logging:LogLevel:Default=Warning")
            {
                WorkingDirectory = AppContext.BaseDirectory
            });
            // Connection attempts run every 100 ms. Once attempt reaches 100, the filter lets the
            // SocketException escape, so startup gives up after about ten seconds.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
