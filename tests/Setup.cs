using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Tests
{
    /// <summary>
    /// Starts the refusing licence-server stand-in once, on a free loopback port, and points the
    /// client at it before any test runs. The known licences are kept in a folder of the tests' own.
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
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("powertools").FullName);
        }
    }
}
