/*
 * Checks WindowsServiceManager against the tab-separated service file that TestEnvironment writes,
 * covering the listing of services, status reads and StartService results. Each line holds a name,
 * a display name, a status and, optionally, a further field.
 */
using ServiceMonitorPro.Wpf.Models;
using ServiceMonitorPro.Wpf.Services;
using System;
using System.Collections.Generic;
using Xunit;

namespace ServiceMonitorPro.Wpf.Tests
{
    public class WindowsServiceManagerTests
    {
        [Fact]
        public void ListsEveryServiceWithItsStatus()
        {
            using (TestEnvironment env = new TestEnvironment("Spooler\t打印后台处理程序\tRunning", "W32Time\tWindows Time\tStopped"))
            {
                // Services come back in file order, and non-ASCII display names are kept intact.
                List<ServiceItem> services = new WindowsServiceManager().GetAllServices();

                Assert.Equal(2, services.Count);
                Assert.Equal("打印后台处理程序", services[0].DisplayName);
                Assert.Equal("Running", services[0].Status);
                Assert.Equal("W32Time", services[1].ServiceName);
                Assert.Equal("Stopped", services[1].Status);
            }
        }

        [Fact]
        public void StartsAStoppedServiceAndReportsWhyOthersFail()
        {
            using (TestEnvironment env = new TestEnvironment("W32Time\tWindows Time\tStopped", "Fax\tFax\tStopped\tDisabled"))
            {
                WindowsServiceManager manager = new WindowsServiceManager();
                string error;

                Assert.True(manager.StartService("W32Time", out error));
                Assert.Equal("Running", manager.GetStatus("W32Time"));

                // Fax is marked Disabled, so its start fails with a message and its status stays
                // Stopped.
                Assert.False(manager.StartService("Fax", out error));
                Assert.False(string.IsNullOrEmpty(error));
                Assert.Equal("Stopped", manager.GetStatus("Fax"));

                Assert.False(manager.StartService("NoSuchService", out error));
                Assert.False(string.IsNullOrEmpty(error));
                // An unknown name is handled in two ways: StartService returns false with a
                // message, while GetStatus throws.
                Assert.ThrowsAny<Exception>(() => manager.GetStatus("NoSuchService"));
            }
        }
    }
}
