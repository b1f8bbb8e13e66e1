/*
 * Checks that FileHashes hashes a read-only file as lowercase MD5 hex without leaving a copy in
 * the temp folder.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    [Collection("AddIn")]
    public class FileHashesTests
    {
        private readonly TestEnvironment _environment;

        public FileHashesTests(TestEnvironment environment) => _environment = environment;

        [Fact]
        public void ComputeHash_OfAReadOnlyFile_IsTheLowercaseMd5Hex_AndLeavesNoTempCopy()
        {
            string path = Path.Combine(_environment.DataHome, "readonly.sldprt");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("hello"));
            File.SetAttributes(path, FileAttributes.ReadOnly);
            // GetFiles lists the temp folder's top level only, so any temp copy of the file would
            // appear as a new entry.
            string[] tempFilesBefore = Directory.GetFiles(Path.GetTempPath());

            string hash = FileHashes.computeHash(path);

            // The MD5 of the five ASCII bytes written above.
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", hash);
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFilesBefore));
            // Clears the attribute so the fixture's recursive delete of the data folder is not
            // blocked by a read-only file.
            File.SetAttributes(path, FileAttributes.Normal);
        }
    }
}
