using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace MySolidWorksAddIn
{
    /// <summary>
    /// The class SolidWorks loads. It adds the PDM menu, whose commands sign in and out and check
    /// the active document's file out of the document server.
    /// </summary>
    [ComVisible(true)]
    [Guid("6F1F4D0E-3B8A-4C47-9A52-2E7D8B3C1A90")]
    public class SwAddin : ISwAddin
    {
        private const string MenuName = "PDM";
        /// <summary>The custom property that holds the document's id on the server.</summary>
        private const string CharsIdProperty = "charsId";
        /// <summary>swDocumentTypes_e: swDocPART, swDocASSEMBLY, swDocDRAWING.</summary>
        private static readonly int[] MenuDocumentTypes = { 1, 2, 3 };
        private const int WarningIcon = 1;      // swMessageBoxIcon_e.swMbWarning
        private const int InformationIcon = 2;  // swMessageBoxIcon_e.swMbInformation
        private const int OkButton = 2;         // swMessageBoxBtn_e.swMbOk

        /// <summary>Each menu item's text and the public method SolidWorks calls for it.</summary>
        private static readonly string[,] MenuItems =
        {
            { "Log In", nameof(OnLogIn) },
            { "Log Out", nameof(OnLogOut) },
            { "Check Out", nameof(OnCheckOut) },
            { "Cancel Check Out", nameof(OnCancelCheckOut) },
            { "Check for Changes", nameof(OnCheckForChanges) },
        };

        private ISldWorks _swApp;

        /// <summary>"Item@Menu", as SolidWorks names a menu item when it is added and removed.</summary>
        private static string MenuItemPath(int item) => $"{MenuItems[item, 0]}@{MenuName}";

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            _swApp = (ISldWorks)ThisSW;
            _swApp.SetAddinCallbackInfo2(0, this, Cookie);
            ApiClient.Initialize(AuthManager.EnsureAuthenticatedAsync);

            foreach (int documentType in MenuDocumentTypes)
                for (int i = 0; i < MenuItems.GetLength(0); i++)
                    _swApp.AddMenuItem4(documentType, Cookie, MenuItemPath(i), -1, MenuItems[i, 1], "", MenuItems[i, 0], "");

            Logger.Info("[SwAddin.ConnectToSW] Connected, PDM menu added");
            return true;
        }

        public bool DisconnectFromSW()
        {
            foreach (int documentType in MenuDocumentTypes)
                for (int i = 0; i < MenuItems.GetLength(0); i++)
                    _swApp.RemoveMenu(documentType, MenuItemPath(i), "");

            Logger.Info("[SwAddin.DisconnectFromSW] Disconnected, PDM menu removed");
            return true;
        }

        // ─────────────────────────────────────────────────────
        //  Menu commands
        // ─────────────────────────────────────────────────────

        /// <summary>Signs in through the form even when already signed in.</summary>
        public void OnLogIn() => Run("Log In", async () =>
        {
            var credentials = await AuthManager.ShowLoginFormAsync();
            return $"Signed in to {credentials.SelectedEnvironment}.";
        });

        public void OnLogOut() => Run("Log Out", () =>
        {
            TokenStorage.Delete();
            return Task.FromResult("Signed out.");
        });

        public void OnCheckOut() => RunFileCommand("Check Out", async (path, charsId) =>
            Describe(await ApiClient.CheckoutFile(charsId), "Checked out"));

        public void OnCancelCheckOut() => RunFileCommand("Cancel Check Out", async (path, charsId) =>
            Describe(await ApiClient.CancelCheckOut(charsId), "Cancelled"));

        public void OnCheckForChanges() => RunFileCommand("Check for Changes", async (path, charsId) =>
        {
            string localHash = await Task.Run(() => FileHashes.computeHash(path));
            FileHashData serverCopy = await ApiClient.FetchChangeData(charsId);
            if (serverCopy == null)
                return $"The server has no data for {charsId}.";

            return string.Equals(localHash, serverCopy.fileHash, StringComparison.OrdinalIgnoreCase)
                ? $"{Path.GetFileName(path)} is up to date with the server copy."
                : $"{Path.GetFileName(path)} differs from the server copy, last updated {serverCopy.updatedAt}.";
        });

        // ─────────────────────────────────────────────────────
        //  Helpers
        // ─────────────────────────────────────────────────────

        private static string Describe(CheckoutAndCancelCheckoutResponse response, string doneLabel) =>
            $"{response.message}\n{doneLabel}: {JoinIds(response.data)}\nSkipped: {JoinIds(response.skipped)}";

        private static string JoinIds(string[] ids) => ids == null || ids.Length == 0 ? "none" : string.Join(", ", ids);

        /// <summary>Runs a command on the active document's charsId; without one it says so and calls no server.</summary>
        private void RunFileCommand(string command, Func<string, string, Task<string>> action)
        {
            var document = _swApp.ActiveDoc as IModelDoc2;
            string charsId = document?.GetCustomInfoValue("", CharsIdProperty);
            if (document == null)
                Report($"{command}: no document is open.", WarningIcon);
            else if (string.IsNullOrEmpty(charsId))
                Report($"{command}: the active document has no {CharsIdProperty} property.", WarningIcon);
            else
                Run(command, () => action(document.GetPathName(), charsId));
        }

        /// <summary>
        /// Reports the command's outcome. It returns to SolidWorks at the command's first wait, so
        /// the UI thread is not held while it waits on the network; no exception escapes.
        /// </summary>
        private async void Run(string command, Func<Task<string>> action)
        {
            try
            {
                Report(await action(), InformationIcon);
            }
            catch (Exception ex)
            {
                Logger.Error($"[SwAddin.Run] {command} failed", ex);
                Report($"{command} failed: {ex.Message}", WarningIcon);
            }
        }

        private void Report(string message, int icon)
        {
            Logger.Info($"[SwAddin.Report] {message}");
            _swApp.SendMsgToUser2(message, icon, OkButton);
        }

        // ─────────────────────────────────────────────────────
        //  Registration (regasm on Windows)
        // ─────────────────────────────────────────────────────

        private static string AddinKey(Type type) => $@"SOFTWARE\SolidWorks\Addins\{{{type.GUID}}}";

        private static string StartupKey(Type type) => $@"Software\SolidWorks\AddInsStartup\{{{type.GUID}}}";

        /// <summary>Lists the add-in in SolidWorks and has it loaded at start-up.</summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type type)
        {
            using (var addinKey = Registry.LocalMachine.CreateSubKey(AddinKey(type)))
            {
                addinKey.SetValue(null, 0);
                addinKey.SetValue("Title", "MySolidWorksAddIn");
                addinKey.SetValue("Description", "Signs in and checks the active document's file out of the document server.");
            }
            using (var startupKey = Registry.CurrentUser.CreateSubKey(StartupKey(type)))
                startupKey.SetValue(null, 1);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type type)
        {
            Registry.LocalMachine.DeleteSubKey(AddinKey(type), false);
            Registry.CurrentUser.DeleteSubKey(StartupKey(type), false);
        }
    }
}
