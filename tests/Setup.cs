using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Tests
{
    /// <summary>
    /// Starts the refusing licence-server stand-in once, on a free loopback port, and points the
    /// client at it before any test runs.
    /// </summary>
    internal static class Setup
    {
        [ModuleInitializer]
        internal static void StartLicenceServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            KeygenServer.Program.Start($"http://127.0.0.1:{port}/");
            Environment.SetEnvironmentVariable("KEYGEN_URL", $"http://127.0.0.1:{port}");
        }
    }
}
