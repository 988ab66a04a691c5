/*
 * Maintains a scheduled task that launches this executable with --watchdog every minute, and a
 * stopped.flag file whose presence reports a deliberate stop. Ensure queries the task through
 * schtasks.exe. It recreates the task only when the query fails or the listing does not contain
 * the current executable path. Failures are logged, never thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BelreVan
{
    // Keeps a scheduled Windows task that runs the program with --watchdog
    // every minute. The stopped.flag file marks a deliberate stop.
    public static class Watchdog
    {
        public const string TaskName = "DRAVOVIA Online Order Desktop watchdog";
        public const string ExitPin = "0000";

        private static string StoppedFile { get { return Path.Combine(AppSettings.Folder, "stopped.flag"); } }

        public static bool Stopped
        {
            // Only the flag's existence matters here. The timestamp written into it is not read.
            get { return File.Exists(StoppedFile); }
            set
            {
                try
                {
                    if (value) File.WriteAllText(StoppedFile, DateTime.Now.ToString("o"));
                    else if (File.Exists(StoppedFile)) File.Delete(StoppedFile);
                }
                catch (Exception ex) { Log.Write("stopped.flag: " + ex.Message); }
            }
        }

        public static void Ensure()
        {
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                string cmd = "\"" + exe + "\" --watchdog";
                string q;
                // The verbose listing includes the task's action, so a task pointing at another
                // executable path fails this check and is replaced.
                if (Run("/Query /TN \"" + TaskName + "\" /V /FO LIST", out q) == 0 &&
                    q.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }
                string err;
                // /F overwrites an existing task, /SC MINUTE /MO 1 runs it every minute, /RL
                // LIMITED runs it without elevation, and /IT runs it only in the logged-on user's
                // session. Inner quotes are backslash-escaped so /TR receives one argument with
                // the path quoted inside.
                Log.Write(Run("/Create /F /TN \"" + TaskName + "\" /SC MINUTE /MO 1 /RL LIMITED /IT " +
                              "/TR \"" + cmd.Replace("\"", "\\\"") + "\"", out err) == 0
                    ? "Watchdog task set up." : "Watchdog task could not be set up: " + err.Trim());
            }
            catch (Exception ex) { Log.Write("Watchdog task: " + ex.Message); }
        }

        private static int Run(string args, out string output)
        {
            var si = new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process p = Process.Start(si))
            {
                // Both streams are read to the end before waiting. The wait lasts up to 15
                // seconds, and a process still running then reports -1.
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                return p.HasExited ? p.ExitCode : -1;
            }
        }
    }
}
