using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using FirebaseStandIn;

namespace Client.Tests
{
    /// <summary>
    /// Before any test: user:// in a folder of the tests' own, removed at the end, and the Firebase
    /// stand-in on 127.0.0.1 with the settings pointing at it, set before the Firebase node reads them.
    /// </summary>
    internal static class StandIn
    {
        internal static Server Firebase { get; private set; }

        [ModuleInitializer]
        internal static void Start()
        {
            var folder = Directory.CreateTempSubdirectory("client-tests").FullName;
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(folder, true);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Firebase = new Server(Path.Combine(folder, "firebase.json"));
            Firebase.Start(port);
            Environment.SetEnvironmentVariable("FIREBASE_DB", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("FIREBASE_AUTH_HOST", $"http://127.0.0.1:{port}/");
            Environment.SetEnvironmentVariable("FIREBASE_API_KEY", "test-key");
        }
    }
}
