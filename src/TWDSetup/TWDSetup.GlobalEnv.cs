/*
 * Returns a fixed subfolder of the user's temp path, creating it on every read. Creating it is a
 * no-op when it already exists.
 */
using System.IO;

namespace TWDSetup
{
    public static class GlobalEnv
    {
        public static string TempFolderPath
        {
            get
            {
                var folder = Path.Combine(Path.GetTempPath(), "TWDSetup");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
