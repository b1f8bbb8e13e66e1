/*
 * Checks that TokenStorage writes its credentials encrypted and reads them back, and that a file
 * it cannot read is removed and treated as no credentials.
 */
using System.IO;
using System.Text;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    [Collection("AddIn")]
    public class TokenStorageTests
    {
        /// <summary>
        /// The file Save writes in the add-in's data folder.
        /// </summary>
        private static readonly string CredentialsPath = AppPaths.Combine("AccessTokenEncrypted.json");

        public TokenStorageTests(TestEnvironment environment) { }

        [Fact]
        public void Save_WritesAnEncryptedFile_ThatLoadReadsBack()
        {
            TokenStorage.Save(new CredentialsObject("access-1", "PDM", "refresh-1"));
            // Keeps the bytes, because Delete removes the file as well as the cached credentials.
            byte[] stored = File.ReadAllBytes(CredentialsPath);
            // Delete empties the cache, so the Load below reads the file.
            TokenStorage.Delete();
            // Puts the file back, so Load has to decrypt it from disk.
            File.WriteAllBytes(CredentialsPath, stored);

            CredentialsObject loaded = TokenStorage.Load();

            // The saved bytes must not contain the token in plain text.
            Assert.DoesNotContain("access-1", Encoding.UTF8.GetString(stored));
            Assert.Equal("access-1", loaded.AccessToken);
            Assert.Equal("PDM", loaded.SelectedEnvironment);
            Assert.Equal("refresh-1", loaded.RefreshToken);
            // Leaves nothing stored for later tests.
            TokenStorage.Delete();
        }

        [Fact]
        public void Load_OfACorruptFile_ReturnsNull_AndDeletesIt()
        {
            TokenStorage.Delete();
            // Text that does not decrypt into credentials.
            File.WriteAllText(CredentialsPath, "not encrypted credentials");

            Assert.Null(TokenStorage.Load());
            // The unreadable file is deleted, not left for the next Load.
            Assert.False(File.Exists(CredentialsPath));
        }
    }
}
