/*
 * Checks three model behaviours: MonitorSchedule is active only on enabled days inside its time
 * window, with both ends included; MonitoredAppItem.NormalizeProcessName trims a name, drops
 * ".exe" and falls back to the path; and a MonitoredAppConfig survives FromConfig then ToConfig
 * with its name normalised and no failures carried over.
 */
using ServiceMonitorPro.Wpf.Models;
using System;
using System.IO;
using Xunit;

namespace ServiceMonitorPro.Wpf.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ScheduleHoldsOnItsDaysBetweenBothTimesIncluded()
        {
            // Only Saturday is switched off here, so the other days keep the class defaults, which
            // the asserts below expect to be active on Monday and Sunday.
            MonitorSchedule schedule = new MonitorSchedule
            {
                Saturday = false,
                StartTime = new TimeSpan(7, 0, 0),
                EndTime = new TimeSpan(18, 30, 0)
            };
            // 2026-12-14 is a Monday, 2026-12-19 a Saturday.
            Assert.True(schedule.IsActiveAt(new DateTime(2026, 12, 14, 7, 0, 0)));
            // Both ends of the window count: 18:30:00 is active, but 18:30:01 is not, and neither
            // is 06:59:59 before the 07:00 start.
            Assert.True(schedule.IsActiveAt(new DateTime(2026, 12, 14, 18, 30, 0)));
            Assert.False(schedule.IsActiveAt(new DateTime(2026, 12, 14, 6, 59, 59)));
            Assert.False(schedule.IsActiveAt(new DateTime(2026, 12, 14, 18, 30, 1)));
            // Saturday noon is inside the hours but the day is off, so it is inactive, while
            // Sunday noon on the next line is active.
            Assert.False(schedule.IsActiveAt(new DateTime(2026, 12, 19, 12, 0, 0)));
            Assert.True(schedule.IsActiveAt(new DateTime(2026, 12, 20, 12, 0, 0)));
        }

        [Fact]
        public void ProcessNameLosesExeOrComesFromThePath()
        {
            string path = Path.Combine("apps", "Worker.exe");
            // Surrounding spaces are trimmed and the ".EXE" suffix is dropped whatever its case.
            Assert.Equal("Agent", MonitoredAppItem.NormalizeProcessName("  Agent.EXE ", path));
            // A blank name falls back to the path's file name without its extension, giving
            // "Worker".
            Assert.Equal("Worker", MonitoredAppItem.NormalizeProcessName("   ", path));
            // With neither a name nor a path, the result is an empty string rather than null.
            Assert.Equal(string.Empty, MonitoredAppItem.NormalizeProcessName(null, null));
        }

        [Fact]
        public void SavedAppComesBackWithNormalisedNameAndNoFailures()
        {
            MonitoredAppConfig config = new MonitoredAppConfig
            {
                AppName = "Worker",
                ProcessName = "Worker.exe",
                ExecutablePath = Path.Combine("apps", "Worker.exe"),
                Arguments = "-q",
                WorkingDirectory = "apps",
                AutoRestart = true,
                RestartDelaySeconds = 3
            };

            // "Worker.exe" in the config is normalised to "Worker" on load.
            MonitoredAppItem item = MonitoredAppItem.FromConfig(config);
            Assert.Equal("Worker", item.ProcessName);
            Assert.Equal(0, item.FailureCount);

            // ToConfig writes back the normalised name, not the original "Worker.exe".
            MonitoredAppConfig saved = item.ToConfig();
            Assert.Equal("Worker", saved.ProcessName);
            Assert.Equal(config.ExecutablePath, saved.ExecutablePath);
            Assert.Equal("-q", saved.Arguments);
            Assert.Equal("apps", saved.WorkingDirectory);
            Assert.True(saved.AutoRestart);
            Assert.Equal(3, saved.RestartDelaySeconds);
        }
    }
}
