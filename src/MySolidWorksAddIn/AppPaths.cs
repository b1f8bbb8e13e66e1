using System;
using System.IO;

namespace MySolidWorksAddIn
{
    /// <summary>
    /// Central definition of where the add-in stores its per-user data.
    /// All user-writable files (logs, tokens) resolve to a folder inside the
    /// current user's local application data folder.
    /// </summary>
    internal static class AppPaths
    {
        private const string FolderName = "Pelledex Solidworks Add In";

        /// <summary>Absolute path to this user's add-in data folder (created on first access).</summary>
        public static string UserDataDirectory { get; } =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                FolderName);

        /// <summary>
        /// Running this in the static constructor means the folder exists before Logger or other
        /// code first uses these paths.
        /// </summary>
        static AppPaths()
        {
            try
            {
                Directory.CreateDirectory(UserDataDirectory);
            }
            catch
            {
                // If directory creation fails here, consumers will surface the I/O error
                // at their own write point with a more specific message.
            }
        }

        /// <summary>Build a full path for a file inside the add-in data folder.</summary>
        public static string Combine(string fileName) => Path.Combine(UserDataDirectory, fileName);
    }
}
