/*
 * Holds every setting that is saved as JSON, with first-run defaults set in the constructor: a
 * schedule covering every day, a 5-second check interval, a 1200 by 760 window and empty lists of
 * services and apps.
 */
using System.Collections.Generic;

namespace ServiceMonitorPro.Wpf.Models
{
    public class AppConfig
    {
        public AppConfig()
        {
            Schedule = new MonitorSchedule();
            CheckIntervalSeconds = 5;
            WindowWidth = 1200;
            WindowHeight = 760;
            // The lists start empty rather than null, so callers can add to them straight away.
            MonitoredServices = new List<MonitoredServiceConfig>();
            MonitoredApps = new List<MonitoredAppConfig>();
        }

        public MonitorSchedule Schedule { get; set; }
        public int CheckIntervalSeconds { get; set; }
        public bool AutoStartWithWindows { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool StartMonitoringOnLaunch { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double WindowLeft { get; set; }
        public double WindowTop { get; set; }
        public List<MonitoredServiceConfig> MonitoredServices { get; set; }
        public List<MonitoredAppConfig> MonitoredApps { get; set; }
    }
}
