/*
 * Appends timestamped, level-tagged lines to addin.log in the per-user data folder, with every
 * write serialised through one lock. Every public method funnels into Write, which recreates the
 * folder if needed, rotates the file once it has reached 5 MB, and then appends; any exception
 * along that path is swallowed. Debug lines are dropped while DebugEnabled is false.
 */
using System;
using System.IO;

namespace MySolidWorksAddIn
{
    public static class Logger
    {
        /// <summary>
        /// Fixed at false, so Debug calls write nothing unless this value is changed in code.
        /// </summary>
        private static readonly bool DebugEnabled = false;
        private static readonly string LogDirectory = AppPaths.UserDataDirectory;
        private static readonly string LogFilePath = Path.Combine(LogDirectory, "addin.log");
        private const long MaxLogFileSize = 5 * 1024 * 1024; // 5 MB
        private static readonly object _lock = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's type, message and stack trace go into one entry; an inner exception
            // gets a second entry, and only one level deep.
            Write("ERROR", $"{message}\n  Exception: {ex.GetType().Name}: {ex.Message}\n  StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
                Write("ERROR", $"  InnerException: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
        }

        public static void Debug(string message)
        {
            if (!DebugEnabled)
                return;
            Write("DEBUG", message);
        }

        private static void RotateIfNeeded()
        {
            var info = new FileInfo(LogFilePath);
            // Example: a file of exactly 5,242,880 bytes is rotated, while one byte less keeps
            // being appended to.
            if (!info.Exists || info.Length < MaxLogFileSize)
                return;

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
            string currentTimestampFile = $"addin-{timestamp}.log";
            string archivePath = Path.Combine(LogDirectory, currentTimestampFile);
            // A rotation earlier in the same second left an archive under this name; it is
            // older, so it goes as the loop below would delete it.
            File.Delete(archivePath);
            File.Move(LogFilePath, archivePath);

            // After the move, every other addin-*.log archive is deleted, so at most one archive
            // is left beside the live log.
            foreach (var oldFile in Directory.GetFiles(LogDirectory, "addin-*.log"))
            {
                if (oldFile == archivePath)
                    continue;
                File.Delete(oldFile);
            }
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    if (!Directory.Exists(LogDirectory))
                        Directory.CreateDirectory(LogDirectory);

                    // Called inside the lock so that two threads cannot both try to move the same
                    // file.
                    RotateIfNeeded();

                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string line = $"[{timestamp}] [{level}] {message}{Environment.NewLine}";
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch
            {
                // Logging must never crash the add-in
            }
        }
    }
}
