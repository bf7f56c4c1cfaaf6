/*
 * The saved form of one monitored application: its display name, the process name to look for, how
 * to launch it and whether to relaunch it.
 */
namespace ServiceMonitorPro.Wpf.Models
{
    public class MonitoredAppConfig
    {
        public string AppName { get; set; }
        public string ProcessName { get; set; }
        public string ExecutablePath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public bool AutoRestart { get; set; }

        /// <summary>
        /// Only stored; nothing waits on it.
        /// </summary>
        public int RestartDelaySeconds { get; set; }
    }
}
