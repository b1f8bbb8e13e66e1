using System;
using System.IO;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    /// <summary>
    /// Gives the tests their own data folder. AppPaths, Logger and TokenStorage fix their paths
    /// when first touched, so XDG_DATA_HOME (where Mono finds LocalApplicationData) is set here,
    /// before any test of the collection runs.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        public string DataHome { get; } = Path.Combine(Path.GetTempPath(), "addin-tests-" + Guid.NewGuid().ToString("N"));

        public TestEnvironment()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public void Dispose()
        {
            Directory.Delete(DataHome, recursive: true);
        }
    }

    /// <summary>One collection for every test: they share the add-in's static state, so none runs in parallel.</summary>
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<TestEnvironment> { }
}
