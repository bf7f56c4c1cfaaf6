/*
 * Checks ConfigService end to end: where the file lives, that a saved configuration loads back
 * field by field, and that a missing, empty or malformed file each yields the constructor
 * defaults.
 */
using ServiceMonitorPro.Wpf.Models;
using ServiceMonitorPro.Wpf.Services;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ServiceMonitorPro.Wpf.Tests
{
    public class ConfigServiceTests
    {
        [Fact]
        public void SavedSettingsLoadBackFromTheUsersConfigFolder()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                ConfigService service = new ConfigService();
                // The application data folder resolves to the "config" folder under env.Folder
                // here, so the file lands inside the test's folder.
                Assert.Equal(Path.Combine(env.Folder, "config", "ServiceMonitorPro", "config.json"), service.ConfigFilePath);

                AppConfig config = new AppConfig();
                // Every value set here differs from its default, so reading it back shows it came
                // from the file.
                config.Schedule.Sunday = false;
                config.Schedule.StartTime = new TimeSpan(7, 0, 0);
                config.CheckIntervalSeconds = 30;
                config.MinimizeToTray = true;
                config.WindowLeft = 15;
                config.MonitoredServices.Add(new MonitoredServiceConfig { ServiceName = "Spooler", DisplayName = "打印后台处理程序" });
                config.MonitoredApps.Add(new MonitoredAppConfig { AppName = "Tool", ProcessName = "tool", ExecutablePath = "tool.exe", AutoRestart = true });
                service.Save(config);

                // A fresh instance has nothing but the file to go on.
                AppConfig loaded = new ConfigService().Load();

                Assert.False(loaded.Schedule.Sunday);
                // Monday was never changed, so this checks that untouched fields keep their value
                // through the round trip.
                Assert.True(loaded.Schedule.Monday);
                Assert.Equal(new TimeSpan(7, 0, 0), loaded.Schedule.StartTime);
                Assert.Equal(30, loaded.CheckIntervalSeconds);
                Assert.True(loaded.MinimizeToTray);
                Assert.Equal(15, loaded.WindowLeft);
                Assert.Equal("打印后台处理程序", Assert.Single(loaded.MonitoredServices).DisplayName);
                MonitoredAppConfig app = Assert.Single(loaded.MonitoredApps);
                Assert.Equal("tool.exe", app.ExecutablePath);
                Assert.True(app.AutoRestart);
            }
        }

        [Fact]
        public void MissingEmptyOrBrokenFileGivesFirstRunValues()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                ConfigService service = new ConfigService();
                List<AppConfig> loaded = new List<AppConfig>();
                // No file exists yet at this point.
                loaded.Add(service.Load());

                Directory.CreateDirectory(Path.GetDirectoryName(service.ConfigFilePath));
                // An empty file deserializes to null and is caught by the null fallback.
                File.WriteAllText(service.ConfigFilePath, string.Empty);
                loaded.Add(service.Load());

                // Cut-off JSON makes the parser throw, which Load catches.
                File.WriteAllText(service.ConfigFilePath, "{ \"CheckIntervalSeconds\": ");
                loaded.Add(service.Load());

                foreach (AppConfig config in loaded)
                {
                    // These values are the AppConfig and MonitorSchedule constructor defaults.
                    Assert.Equal(5, config.CheckIntervalSeconds);
                    Assert.Equal(1200, config.WindowWidth);
                    Assert.Equal(760, config.WindowHeight);
                    Assert.True(config.Schedule.Sunday);
                    Assert.Equal(new TimeSpan(23, 59, 59), config.Schedule.EndTime);
                    Assert.Empty(config.MonitoredServices);
                    Assert.Empty(config.MonitoredApps);
                }
            }
        }
    }
}
