/*
 * Turns starting with Windows on and off by writing or deleting a per-user registry value, and
 * reports whether that value is set.
 */
using Microsoft.Win32;

namespace ServiceMonitorPro.Wpf.Services
{
    /// <summary>
    /// Starting with Windows is the value ServiceMonitorPro under the current user's Run key.
    /// </summary>
    public class AutoStartManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "ServiceMonitorPro";

        public bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
            {
                if (key == null) return false;
                object value = key.GetValue(ValueName);
                // A value that exists but is empty counts as off; the path stored in it is not
                // checked.
                return value != null && !string.IsNullOrEmpty(value.ToString());
            }
        }

        public void SetEnabled(bool enabled, string exePath)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                    key.SetValue(ValueName, "\"" + exePath + "\"");
                else
                    key.DeleteValue(ValueName, false);
            }
        }
    }
}
