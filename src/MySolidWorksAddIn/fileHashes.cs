using System;
using System.IO;
using System.Security.Cryptography;

namespace MySolidWorksAddIn
{
    internal class FileHashes
    {
        public static string computeHash(string filePath)
        {
            // SolidWorks holds an exclusive lock on model files (.SLDPRT, .SLDASM, .SLDDRW)
            // while they are open, so we must copy to a temp location first since computing md5
            // can only be done on files unlocked by process. This is not applicable to non-solidworks applications.
            string tempCopy = Path.GetTempFileName();
            try
            {
                // The copy, not the original, is hashed; the original is read only by File.Copy.
                File.Copy(filePath, tempCopy, overwrite: true);

                // Clear the read-only attribute that may be copied from the source file.
                FileAttributes attrs = File.GetAttributes(tempCopy);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(tempCopy, attrs & ~FileAttributes.ReadOnly);

                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(tempCopy))
                    {
                        byte[] hashBytes = md5.ComputeHash(stream);
                        // Produces lowercase hex without dashes, 32 characters for MD5, to compare
                        // with the server's fileHash.
                        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            finally
            {
                // The temp file is created before the try block, so it is removed even if the copy
                // or the hash fails.
                if (File.Exists(tempCopy))
                    File.Delete(tempCopy);
            }
        }
    }
}
