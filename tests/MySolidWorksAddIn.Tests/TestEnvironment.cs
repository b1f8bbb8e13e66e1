using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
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

        /// <summary>Signs a stand-in user in to PDM through the add-in's sign-in code, so that no form opens.</summary>
        public static Task<CredentialsObject> SignInToPdm() =>
            AuthManager.SignInAsync(new FormResponse { SelectedEnvironment = "PDM", Email = "ada@dorbenor.example", Password = "Correct-Horse-1" });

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

namespace MySolidWorksAddIn.Tests
{
    /// <summary>
    /// The one thread that runs the tests' forms, with a message loop as SolidWorks' UI thread has.
    /// Mono's WinForms sends async continuations to the first thread that used it, so every
    /// form of the test run is shown here.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Control LoopControl = StartLoop();

        private static Control StartLoop()
        {
            Control loopControl = null;
            var started = new ManualResetEventSlim();
            new Thread(() =>
            {
                loopControl = new Control();
                loopControl.CreateControl();
                started.Set();
                Application.Run();
            }) { IsBackground = true }.Start();
            started.Wait();
            return loopControl;
        }

        public static T Invoke<T>(Func<T> action) => (T)LoopControl.Invoke(action);

        public static void BeginInvoke(Action action) => LoopControl.BeginInvoke(action);
    }
}
