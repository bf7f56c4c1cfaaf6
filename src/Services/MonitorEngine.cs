/*
 * SetMonitoredServices copies items in and GetMonitoredServicesSnapshot copies them out, so
 * callers never share objects with a pass. A pass writes status and failure counts onto the
 * engine's own items and hands out fresh copies with ServiceRecovered and ServiceFailed. Whenever
 * both locks are held, _passLock was taken before _sync. The timer is one-shot and is rearmed only
 * after a pass ends, so the interval runs from the end of one pass to the start of the next.
 */
using ServiceMonitorPro.Wpf.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ServiceMonitorPro.Wpf.Services
{
    /// <summary>
    /// Runs a pass over its own copies of the monitored services every IntervalSeconds while the
    /// schedule holds, restarting those that are not running. Passes run on a timer thread and
    /// never overlap; every event is posted to the SynchronizationContext captured when the engine
    /// was made, or raised directly where there was none.
    /// </summary>
    public class MonitorEngine
    {
        private readonly WindowsServiceManager _serviceManager;
        private readonly SynchronizationContext _context;
        /// <summary>
        /// Guards _services, _schedule, _timer, IsRunning, _generation, IntervalSeconds, and the
        /// status and failure count of the engine's items.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Held for a whole pass, so a callback from a newer run waits until an older pass has
        /// finished.
        /// </summary>
        private readonly object _passLock = new object();

        private List<ServiceItem> _services = new List<ServiceItem>();
        private MonitorSchedule _schedule = new MonitorSchedule();
        private Timer _timer;
        // Each Start begins a new generation, so a pass of an earlier run never reschedules itself.
        private int _generation;

        public event EventHandler<string> InfoRaised;
        public event EventHandler<string> WarnRaised;
        public event EventHandler<string> ErrorRaised;
        public event EventHandler<string> OkRaised;
        public event EventHandler StateChanged;
        public event EventHandler ServicesUpdated;
        public event EventHandler<ServiceItem> ServiceRecovered;
        public event EventHandler<ServiceItem> ServiceFailed;

        public MonitorEngine(WindowsServiceManager serviceManager)
        {
            _serviceManager = serviceManager;
            // Captured here, so an engine made on the UI thread raises its events there; an engine
            // made on a thread with no context fires its events on the timer thread.
            _context = SynchronizationContext.Current;
            IntervalSeconds = 5;
        }

        public bool IsRunning { get; private set; }
        public DateTime? LastCheckTime { get; private set; }
        public int IntervalSeconds { get; private set; }

        public void SetMonitoredServices(List<ServiceItem> services)
        {
            // The copies are made outside the lock; a pass already running keeps the old list, and
            // its updates go to items that are then dropped.
            List<ServiceItem> copies = services.Select(Copy).ToList();
            lock (_sync)
            {
                _services = copies;
            }
        }

        public List<ServiceItem> GetMonitoredServicesSnapshot()
        {
            lock (_sync)
            {
                return _services.Select(Copy).ToList();
            }
        }

        public void SetSchedule(MonitorSchedule schedule)
        {
            lock (_sync)
            {
                // The object itself is kept, not a copy, so later edits to it are read by the next
                // pass without taking the lock.
                _schedule = schedule;
            }
        }

        public void SetIntervalSeconds(int seconds)
        {
            lock (_sync)
            {
                // Takes effect when the timer is next armed, not for the wait already running;
                // there is no range check, and 0 makes the next pass follow at once.
                IntervalSeconds = seconds;
            }
        }

        public void Start()
        {
            int interval;
            lock (_sync)
            {
                if (IsRunning) return;
                IsRunning = true;
                _generation++;
                interval = IntervalSeconds;
                // One-shot: the first pass comes after a full interval, for example 5000 ms for 5
                // seconds, not at once.
                _timer = new Timer(OnTimer, _generation, interval * 1000, Timeout.Infinite);
            }

            Raise(InfoRaised, string.Format("监控已启动，检测周期：{0} 秒。", interval));
            Raise(StateChanged);
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (!IsRunning) return;
                IsRunning = false;
                _timer.Dispose();
                _timer = null;
            }

            Raise(InfoRaised, "监控已停止。");
            Raise(StateChanged);
        }

        private void OnTimer(object state)
        {
            int generation = (int)state;
            lock (_passLock)
            {
                lock (_sync)
                {
                    if (!IsRunning || generation != _generation) return;
                }

                try
                {
                    RunPass();
                }
                catch (Exception ex)
                {
                    Raise(ErrorRaised, "服务监控异常：" + ex.Message);
                }

                lock (_sync)
                {
                    // The generation check keeps a pass from an earlier run, ending after Stop and
                    // Start, from resetting the new run's timer. The wait counts from now: with a
                    // 5-second interval and a pass that spent 30 seconds on a start, passes begin
                    // 35 seconds apart.
                    if (IsRunning && generation == _generation)
                        _timer.Change(IntervalSeconds * 1000, Timeout.Infinite);
                }
            }
        }

        private void RunPass()
        {
            MonitorSchedule schedule;
            List<ServiceItem> services;
            lock (_sync)
            {
                schedule = _schedule;
                services = new List<ServiceItem>(_services);
            }

            if (!schedule.IsActiveAt(DateTime.Now))
                return;

            foreach (ServiceItem item in services)
            {
                string status;
                try
                {
                    status = _serviceManager.GetStatus(item.ServiceName);
                }
                catch
                {
                    // A service whose status cannot be read, for instance one that does not exist,
                    // is treated as not running, and a start is tried.
                    status = "Unknown";
                }

                lock (_sync)
                {
                    item.Status = status;
                }

                // Compares with the enum name that GetStatus returns, so StartPending or Paused
                // also leads to a start attempt.
                if (status == "Running")
                    continue;

                Raise(WarnRaised, string.Format("检测到服务未运行：{0}，准备自动启动。", item.ServiceName));

                string error;
                bool ok = _serviceManager.StartService(item.ServiceName, out error);
                ServiceItem copy;
                lock (_sync)
                {
                    if (ok)
                        item.Status = "Running";
                    else
                        item.FailureCount++;
                    // The copy is taken under the lock, so the event carries the values just set,
                    // whatever later passes do to the item.
                    copy = Copy(item);
                }

                if (ok)
                {
                    Raise(OkRaised, string.Format("服务已自动启动：{0}", item.ServiceName));
                    Raise(ServiceRecovered, copy);
                }
                else
                {
                    Raise(ErrorRaised, string.Format("服务启动失败：{0}，原因：{1}", item.ServiceName, error));
                    Raise(ServiceFailed, copy);
                }
            }

            LastCheckTime = DateTime.Now;
            Raise(ServicesUpdated);
        }

        private static ServiceItem Copy(ServiceItem item)
        {
            return new ServiceItem
            {
                Selected = item.Selected,
                ServiceName = item.ServiceName,
                DisplayName = item.DisplayName,
                Status = item.Status,
                FailureCount = item.FailureCount
            };
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
                Dispatch(delegate(object state) { handler(this, args); });
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
                Dispatch(delegate(object state) { handler(this, EventArgs.Empty); });
        }

        private void Dispatch(SendOrPostCallback callback)
        {
            if (_context == null)
                callback(null);
            else
                _context.Post(callback, null);
        }
    }
}
