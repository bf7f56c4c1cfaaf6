/*
 * Checks that enabling start with Windows is seen by IsEnabled and that disabling undoes it.
 */
using ServiceMonitorPro.Wpf.Services;
using Xunit;

namespace ServiceMonitorPro.Wpf.Tests
{
    public class AutoStartManagerTests
    {
        [Fact]
        public void RunEntryIsWrittenAndRemoved()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                AutoStartManager manager = new AutoStartManager();

                manager.SetEnabled(true, "ServiceMonitorPro.Wpf.exe");
                Assert.True(manager.IsEnabled());

                manager.SetEnabled(false, "ServiceMonitorPro.Wpf.exe");
                Assert.False(manager.IsEnabled());
                // A second disable, with the value already gone, must pass without an exception.
                manager.SetEnabled(false, "ServiceMonitorPro.Wpf.exe");
            }
        }
    }
}
