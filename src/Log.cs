/*
 * Appends timestamped lines to desktop.log in the settings folder, with a lock serializing
 * writers. Any I/O error is swallowed, so logging never throws into its caller.
 */
using System;
using System.IO;

namespace BelreVan
{
    // Diagnostics log in the settings folder, started afresh once it passes 1 MB.
    public static class Log
    {
        private static readonly object Sync = new object();

        public static void Write(string text)
        {
            try
            {
                lock (Sync)
                {
                    string path = Path.Combine(AppSettings.Folder, "desktop.log");
                    // Size is checked before appending. Once the file passes 1,048,576 bytes it is
                    // deleted and this line starts a new file, so the log can exceed the limit by
                    // one line.
                    if (File.Exists(path) && new FileInfo(path).Length > 1048576)
                    {
                        File.Delete(path);
                    }
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
