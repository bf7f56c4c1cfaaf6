/*
 * One Windows service as shown in a bindable list, with a selection flag, its current status and a
 * count of failed starts; MonitorEngine works on its own copies of these items, so its changes
 * reach callers only through copies it hands back.
 */
using System.ComponentModel;

namespace ServiceMonitorPro.Wpf.Models
{
    public class ServiceItem : INotifyPropertyChanged
    {
        private bool _selected;
        private string _serviceName;
        private string _displayName;
        private string _status;
        private int _failureCount;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter raises PropertyChanged even when the value does not change.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; OnPropertyChanged("Selected"); }
        }

        public string ServiceName
        {
            get { return _serviceName; }
            set { _serviceName = value; OnPropertyChanged("ServiceName"); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; OnPropertyChanged("DisplayName"); }
        }

        /// <summary>
        /// A status name such as Running or Stopped.
        /// </summary>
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

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is read into a local once, so an unsubscribe on another thread cannot
            // null it between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
