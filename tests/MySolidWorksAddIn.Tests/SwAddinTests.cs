/*
 * Runs SwAddin as its host does: each test, with its own class instance, connects a new add-in to
 * a fresh SldWorks host and signs in to PDM first, so no form opens. Commands are typed on the
 * shared UI thread and answer through the host's message writer, which Type waits on. Files are
 * copied from the API server's folder into the test data folder and opened with a charsId, so
 * commands talk to the server about known files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolidWorksStandIn;
using Xunit;

namespace MySolidWorksAddIn.Tests
{
    /// <summary>
    /// SwAddin in the SolidWorks stand-in, as its host joins it: ConnectToSW, then commands typed
    /// on the UI thread, against stubs/ApiServer. The user is signed in beforehand, so no form opens.
    /// </summary>
    [Collection("AddIn")]
    public class SwAddinTests
    {
        private readonly TestEnvironment _environment;
        /// <summary>
        /// Collects each message line the host writes, so the test thread can wait for it.
        /// </summary>
        private readonly MessageWriter _messages = new MessageWriter();
        private readonly SldWorks _sldWorks;
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with a newly connected
        /// add-in.
        /// </summary>
        private readonly SwAddin _addin = new SwAddin();

        public SwAddinTests(TestEnvironment environment)
        {
            _environment = environment;
            _sldWorks = new SldWorks(_messages);
            _addin.ConnectToSW(_sldWorks, 7);
            // A constructor cannot await, so it blocks until the sign-in is stored.
            TestEnvironment.SignInToPdm().Wait();
        }

        /// <summary>Types a command on the UI thread, as the host does, and waits for the message it reports.</summary>
        private string Type(string command)
        {
            // BeginInvoke queues the command and returns, so the test thread is free to wait for
            // its message even if the command shows a form.
            UiThread.BeginInvoke(() => _sldWorks.Type(command));
            // Takes the next line, failing after 30 seconds with the command's name.
            Assert.True(_messages.Lines.TryTake(out string message, TimeSpan.FromSeconds(30)), $"{command} reported nothing");
            return message;
        }

        /// <summary>Opens a local copy of a file that the server holds, with the charsId given.</summary>
        private string OpenCopyOfServerFile(string fileName, string charsId)
        {
            string copy = Path.Combine(_environment.DataHome, fileName);
            // Overwrites any copy from an earlier test, so local edits never touch the server's
            // files.
            File.Copy(Path.Combine(_environment.ApiServerFolder, "files", fileName), copy, overwrite: true);
            // Called straight from the test thread, and no message is awaited.
            _sldWorks.Type($"open {copy} {charsId}");
            return copy;
        }

        [Fact]
        public void ConnectToSW_AddsFiveItemsToThePDMMenu_ForParts_Assemblies_AndDrawings()
        {
            string[] expected = { "Log In@PDM", "Log Out@PDM", "Check Out@PDM", "Cancel Check Out@PDM", "Check for Changes@PDM" };

            // The test's name gives 1, 2 and 3 as parts, assemblies and drawings.
            foreach (int documentType in new[] { 1, 2, 3 })
                Assert.Equal(expected, _sldWorks.MenuItems.Where(item => item.Item1 == documentType).Select(item => item.Item2));

            _addin.DisconnectFromSW();
            // Disconnecting removes every item it added.
            Assert.Empty(_sldWorks.MenuItems);
        }

        [Fact]
        public void CheckOut_TwiceAndCancel_ReportWhatTheServerDidAndSkipped()
        {
            OpenCopyOfServerFile("bracket.sldprt", "PRT-1001");

            string first = Type("Check Out");
            string second = Type("Check Out");
            string cancel = Type("Cancel Check Out");

            Assert.Contains("Checked out: PRT-1001", first);
            // The second checkout of a file already checked out is reported as skipped.
            Assert.Contains("Skipped: PRT-1001", second);
            Assert.Contains("Cancelled: PRT-1001", cancel);
        }

        [Fact]
        public void CheckForChanges_TellsAnUnchangedCopyFromAChangedOne()
        {
            string path = OpenCopyOfServerFile("gearbox.sldasm", "ASM-2001");

            string unchanged = Type("Check for Changes");
            // Appending bytes changes the local hash, so the copy no longer matches the server's.
            File.AppendAllText(path, "a local edit");
            string changed = Type("Check for Changes");

            Assert.Equal("gearbox.sldasm is up to date with the server copy.", unchanged);
            Assert.StartsWith("gearbox.sldasm differs from the server copy", changed);
        }

        [Fact]
        public void FileCommands_WithoutADocumentOrACharsId_SaySoAndSendNoRequest()
        {
            bool requested = false;
            // Any request would ask this delegate for credentials, setting the flag and failing.
            ApiClient.Initialize(forceRefresh =>
            {
                requested = true;
                return Task.FromException<CredentialsObject>(new InvalidOperationException("No request was expected."));
            });

            // The new host has no document open yet.
            string noDocument = Type("Check Out");
            // An empty charsId counts as none.
            OpenCopyOfServerFile("bracket.sldprt", "");
            string noCharsId = Type("Check for Changes");

            Assert.Equal("Check Out: no document is open.", noDocument);
            Assert.Equal("Check for Changes: the active document has no charsId property.", noCharsId);
            Assert.False(requested);
        }

        [Fact]
        public void LogIn_ShowsTheFormEvenWhenSignedIn_AndReportsTheNewEnvironment()
        {
            // Type runs on the pool because it blocks until the form closes; the loop polls every
            // 50 ms for a visible form and fails if Type finishes first.
            var clicked = Task.Run(() => Type("Log In"));
            LoginForm form;
            while ((form = Application.OpenForms.OfType<LoginForm>().FirstOrDefault(shown => shown.Visible)) == null)
                Assert.False(clicked.Wait(50), "Log In opened no form");
            // The form's controls are touched only on the thread that runs it.
            form.Invoke((Action)(() =>
            {
                form.environmentBox.SelectedItem = "GOV";
                form.emailBox.Text = "grace@dorbenor.example";
                form.passwordBox.Text = "Battery-Staple-2";
                form.signInButton.PerformClick();
            }));

            Assert.Equal("Signed in to GOV.", clicked.Result);
            // The new sign-in replaced the PDM credentials stored by the constructor.
            Assert.Equal("GOV", TokenStorage.Load().SelectedEnvironment);
        }

        [Fact]
        public void LogOut_RemovesTheStoredCredentials()
        {
            Assert.Equal("Signed out.", Type("Log Out"));
            // Nothing stored means Load returns null.
            Assert.Null(TokenStorage.Load());
        }

        /// <summary>
        /// Only WriteLine(string) is overridden, so each message written with it becomes one item
        /// in Lines.
        /// </summary>
        private sealed class MessageWriter : TextWriter
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override Encoding Encoding => Encoding.UTF8;

            public override void WriteLine(string value) => Lines.Add(value);
        }
    }
}
