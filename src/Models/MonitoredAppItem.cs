/*
 * Wraps one monitored application for data binding, adding a selection flag, a status text and a
 * failure count to the saved fields. FromConfig builds an item from its saved form and cleans the
 * process name on the way. ToConfig gives back only the saved fields, so selection, status and
 * failure count are never stored. NormalizeProcessName turns a name typed with or without ".exe",
 * or only an executable path, into a bare process name.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace ServiceMonitorPro.Wpf.Models
{
    public class MonitoredAppItem : INotifyPropertyChanged
    {
        private bool _selected;
        private string _appName;
        private string _processName;
        private string _executablePath;
        private string _arguments;
        private string _workingDirectory;
        private bool _autoRestart;
        private int _restartDelaySeconds;
        private string _status;
        private int _failureCount;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each setter raises PropertyChanged on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; OnPropertyChanged("Selected"); }
        }

        public string AppName
        {
            get { return _appName; }
            set { _appName = value; OnPropertyChanged("AppName"); }
        }

        public string ProcessName
        {
            get { return _processName; }
            set { _processName = value; OnPropertyChanged("ProcessName"); }
        }

        public string ExecutablePath
        {
            get { return _executablePath; }
            set { _executablePath = value; OnPropertyChanged("ExecutablePath"); }
        }

        public string Arguments
        {
            get { return _arguments; }
            set { _arguments = value; OnPropertyChanged("Arguments"); }
        }

        public string WorkingDirectory
        {
            get { return _workingDirectory; }
            set { _workingDirectory = value; OnPropertyChanged("WorkingDirectory"); }
        }

        public bool AutoRestart
        {
            get { return _autoRestart; }
            set { _autoRestart = value; OnPropertyChanged("AutoRestart"); }
        }

        public int RestartDelaySeconds
        {
            get { return _restartDelaySeconds; }
            set { _restartDelaySeconds = value; OnPropertyChanged("RestartDelaySeconds"); }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; OnPropertyChanged("Status"); }
        }

        public int FailureCount
        {
            get { return _failureCount; }
            set { _failureCount = value; OnPropertyChanged("FailureCount"); }
        }

        /// <summary>
        /// The trimmed process name without a trailing ".exe"; when that is empty, the file name of
        /// the executable without its extension; when both are empty, an empty string.
        /// </summary>
        public static string NormalizeProcessName(string processName, string executablePath)
        {
            // Example: " Notepad.EXE " is trimmed and loses its suffix in any letter case, giving
            // "Notepad"; a null name becomes empty rather than throwing.
            string name = processName == null ? string.Empty : processName.Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);

            // The path is used only when no name is left: null and "C:\Tools\app.exe" give "app",
            // while a blank path leaves the result empty.
            if (name.Length == 0 && !string.IsNullOrWhiteSpace(executablePath))
                name = Path.GetFileNameWithoutExtension(executablePath.Trim());

            return name;
        }

        public static MonitoredAppItem FromConfig(MonitoredAppConfig config)
        {
            // A null config throws NullReferenceException here. Status is not set and stays null
            // until a check fills it, and FailureCount starts at zero because the count is not
            // saved.
            return new MonitoredAppItem
            {
                Selected = false,
                AppName = config.AppName,
                ProcessName = NormalizeProcessName(config.ProcessName, config.ExecutablePath),
                ExecutablePath = config.ExecutablePath,
                Arguments = config.Arguments,
                WorkingDirectory = config.WorkingDirectory,
                AutoRestart = config.AutoRestart,
                RestartDelaySeconds = config.RestartDelaySeconds,
                FailureCount = 0
            };
        }

        /// <summary>
        /// ProcessName is written back already normalized, so a saved "tool.exe" comes back as
        /// "tool" after one load and save.
        /// </summary>
        public MonitoredAppConfig ToConfig()
        {
            return new MonitoredAppConfig
            {
                AppName = AppName,
                ProcessName = ProcessName,
                ExecutablePath = ExecutablePath,
                Arguments = Arguments,
                WorkingDirectory = WorkingDirectory,
                AutoRestart = AutoRestart,
                RestartDelaySeconds = RestartDelaySeconds
            };
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a subscriber removed on another thread
            // between the null check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
