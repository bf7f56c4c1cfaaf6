/*
 * Checks that WindowsAppManager starts a process from an executable path and then reports it as
 * running by process name. It also checks that a missing file is refused with an error message.
 * The first test copies /bin/sleep and runs chmod, so it needs a Unix-like host.
 */
using ServiceMonitorPro.Wpf.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ServiceMonitorPro.Wpf.Tests
{
    public class WindowsAppManagerTests
    {
        [Fact]
        public void StartsAnExecutableThatIsThenSeenRunning()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // A copy of sleep under a name of its own, so no other process shares it.
                string processName = "smp" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string exePath = Path.Combine(env.Folder, processName);
                File.Copy("/bin/sleep", exePath);
                Process.Start("chmod", "+x " + exePath).WaitForExit();
                WindowsAppManager manager = new WindowsAppManager();
                // This is checked before the start, so a later true can only come from this start.
                Assert.False(manager.IsRunning(processName));

                string error;
                // "30" is sleep's argument and keeps the process alive; the working directory does
                // not exist, yet the start is expected to succeed.
                Assert.True(manager.StartApp(exePath, "30", Path.Combine(env.Folder, "missing"), out error));
                try
                {
                    Assert.Null(error);
                    Assert.True(SpinWait.SpinUntil(() => manager.IsRunning(processName), TimeSpan.FromSeconds(10)));
                }
                finally
                {
                    // Runs even when an assert fails and kills every process with the unique name,
                    // so none outlives the test.
                    foreach (Process process in Process.GetProcessesByName(processName))
                        process.Kill();
                }
            }
        }

        [Fact]
        public void MissingExecutableIsNotStarted()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                string exePath = Path.Combine(env.Folder, "gone.exe");
                string error;

                Assert.False(new WindowsAppManager().StartApp(exePath, string.Empty, env.Folder, out error));
                // The error is a fixed message followed by the full path that was given.
                Assert.Equal("程序文件不存在：" + exePath, error);
            }
        }
    }
}
