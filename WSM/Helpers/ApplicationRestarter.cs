/*
 * Restarts the app by launching a new process from the current executable's path, then ending this
 * process with exit code 0.
 */
using System.Diagnostics;

namespace WSM.Helpers
{
    public class ApplicationRestarter
    {
        public static void RestartApplication()
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = Process.GetCurrentProcess().MainModule!.FileName,
                UseShellExecute = true
            };

            Process.Start(processStartInfo);
            Environment.Exit(0);
        }
    }
}
