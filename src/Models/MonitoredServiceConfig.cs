/*
 * The saved form of one monitored service: its service name and display name.
 */
namespace ServiceMonitorPro.Wpf.Models
{
    public class MonitoredServiceConfig
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
    }
}
