/*
 * Checks for a running process by name, and launches an executable with arguments and a working
 * directory, reporting launch failures as a message instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ServiceMonitorPro.Wpf.Services
{
    public class WindowsAppManager
    {
        public bool IsRunning(string processName)
        {
            // The name must be given without ".exe", since GetProcessesByName matches bare names;
            // the handles are disposed and only the count is used.
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (Process process in processes)
                process.Dispose();
            return processes.Length > 0;
        }

        /// <summary>
        /// The working directory is used when it exists, otherwise the executable's folder.
        /// </summary>
        public bool StartApp(string exePath, string arguments, string workingDirectory, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                error = "程序文件不存在：" + exePath;
                return false;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(exePath, arguments ?? string.Empty);
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = !string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory)
                    ? workingDirectory
                    : Path.GetDirectoryName(exePath);
                // The new process is not watched or waited for; its handle is released at once,
                // and success means only that it launched.
                using (Process.Start(startInfo))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
