/*
 * Checks Logger's rotation: a line written once the log holds 5 MB archives it and starts a new
 * log, and only the newest archive survives.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    [Collection("AddIn")]
    public class LoggerTests
    {
        public LoggerTests(TestEnvironment environment) { }

        [Fact]
        public void ALineAfterTheLogReached5MB_StartsAFreshLog_AndOnlyTheNewestArchiveStays()
        {
            string directory = AppPaths.UserDataDirectory;
            string logPath = Path.Combine(directory, "addin.log");
            // Exactly 5 × 1024 × 1024 = 5,242,880 bytes, which makes the next line rotate.
            byte[] firstFullLog = Enumerable.Repeat((byte)'a', 5 * 1024 * 1024).ToArray();
            byte[] secondFullLog = Enumerable.Repeat((byte)'b', 5 * 1024 * 1024).ToArray();
            // An archive from an earlier run, which must be gone afterwards.
            File.WriteAllText(Path.Combine(directory, "addin-2000-01-01-000000.log"), "an older archive");

            // Two rotations in a row, within the same second, so the second finds its archive
            // name taken.
            File.WriteAllBytes(logPath, firstFullLog);
            // This line triggers the first rotation.
            Logger.Info("line after the first rotation");
            File.WriteAllBytes(logPath, secondFullLog);
            Logger.Info("line after the second rotation");

            string[] archives = Directory.GetFiles(directory, "addin-*.log");
            // Both the old archive and the first rotation's archive are gone.
            Assert.Single(archives);
            // The surviving archive holds the second full log byte for byte.
            Assert.Equal(secondFullLog, File.ReadAllBytes(archives[0]));
            string log = File.ReadAllText(logPath);
            Assert.Contains("[INFO] line after the second rotation", log);
            // The new log holds only the line written after the last rotation.
            Assert.True(log.Length < 200);
        }
    }
}
