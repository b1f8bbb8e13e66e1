using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ApiServer;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    /// <summary>
    /// Gives the tests their own data folder and a stubs/ApiServer on a free port. AppPaths,
    /// Logger and TokenStorage fix their paths, and EnvironmentConstants reads environments.json,
    /// when first touched, so XDG_DATA_HOME (where Mono finds LocalApplicationData) and the
    /// settings file are in place before any test of the collection runs.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        private readonly Server _apiServer;

        public string DataHome { get; } = Path.Combine(Path.GetTempPath(), "addin-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Where the stand-in's data.json, files/ and environments.json are copied by the build.</summary>
        public string ApiServerFolder { get; } = AppDomain.CurrentDomain.BaseDirectory;

        public TestEnvironment()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _apiServer = new Server(ApiServerFolder, port);

            string settings = File.ReadAllText(Path.Combine(ApiServerFolder, "environments.json"));
            File.WriteAllText(AppPaths.Combine("environments.json"), settings.Replace($"localhost:{Server.DefaultPort}", $"localhost:{port}"));
        }

        public void Dispose()
        {
            _apiServer.Dispose();
            Directory.Delete(DataHome, recursive: true);
        }
    }

    /// <summary>One collection for every test: they share the add-in's static state, so none runs in parallel.</summary>
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<TestEnvironment> { }
}
