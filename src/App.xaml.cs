using System.Windows;

namespace ServiceMonitorPro.Wpf
{
    public partial class App : Application
    {
    }
}
