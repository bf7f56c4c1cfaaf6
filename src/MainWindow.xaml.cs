/*
 * Keeps four observable collections (every local service, the monitored services, the monitored
 * applications and a log) and wires them to the grids, buttons, a tray icon and a MonitorEngine
 * that checks services on a timer. Services are ticked in the full list and copied into the
 * monitored list, which is handed to the engine through SetMonitoredServices. On each
 * ServicesUpdated event, the engine's status and failure counts are copied back into the UI items,
 * and applications are checked in the same pass. Applications never reach the engine:
 * CheckApplications restarts stopped processes itself, on start and on each engine update. Each
 * change to monitored items or settings ends in SaveConfig, which rebuilds the whole AppConfig
 * from the controls and collections.
 */
using Microsoft.Win32;
using ServiceMonitorPro.Wpf.Models;
using ServiceMonitorPro.Wpf.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ServiceMonitorPro.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor. The engine is given this same service manager, so the
        /// grid's status reads and the engine's checks go through one instance.
        /// </summary>
        private readonly WindowsServiceManager _serviceManager;
        private readonly WindowsAppManager _appManager;
        private readonly MonitorEngine _monitorEngine;
        private readonly ConfigService _configService;
        private readonly AutoStartManager _autoStartManager;
        private readonly TrayManager _trayManager;
        private readonly System.Windows.Threading.DispatcherTimer _clockTimer;

        /// <summary>
        /// Holds the configuration loaded at startup or last saved; SaveConfig replaces it with a
        /// new object each time.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// Set only by the tray's exit request, so the Closing handler can tell a real exit from a
        /// close that should only hide the window.
        /// </summary>
        private bool _realExit;
        /// <summary>
        /// True only while ApplyConfigToControls sets the autostart checkbox, so the
        /// Checked/Unchecked handlers bound earlier don't re-register autostart or save the config
        /// during startup.
        /// </summary>
        private bool _applyingConfig;

        /// <summary>
        /// Default view over AllServices, filtered by the search box. The filter reads TxtSearch
        /// directly, so the view must be refreshed whenever the text changes.
        /// </summary>
        private ICollectionView _allServicesView;

        /// <summary>
        /// MonitoredServices holds separate ServiceItem copies, not the rows of AllServices, so
        /// ticking a row in one grid doesn't tick it in the other.
        /// </summary>
        public ObservableCollection<ServiceItem> AllServices { get; private set; }
        public ObservableCollection<ServiceItem> MonitoredServices { get; private set; }
        public ObservableCollection<MonitoredAppItem> MonitoredApps { get; private set; }
        public ObservableCollection<LogEntry> Logs { get; private set; }

        public MainWindow()
        {
            // Must run first: the named grids and text boxes used below are created by it.
            InitializeComponent();

            _serviceManager = new WindowsServiceManager();
            _appManager = new WindowsAppManager();
            _monitorEngine = new MonitorEngine(_serviceManager);
            _configService = new ConfigService();
            _autoStartManager = new AutoStartManager();
            _trayManager = new TrayManager();

            AllServices = new ObservableCollection<ServiceItem>();
            MonitoredServices = new ObservableCollection<ServiceItem>();
            MonitoredApps = new ObservableCollection<MonitoredAppItem>();
            Logs = new ObservableCollection<LogEntry>();

            GridAllServices.ItemsSource = AllServices;
            GridMonitoredServices.ItemsSource = MonitoredServices;
            GridMonitoredApps.ItemsSource = MonitoredApps;
            ListLogs.ItemsSource = Logs;

            // The view is taken from the same collection the grid displays, so the filter set here
            // is what the grid shows.
            _allServicesView = CollectionViewSource.GetDefaultView(GridAllServices.ItemsSource);
            _allServicesView.Filter = FilterAllServices;

            // Loaded before the window and controls are set up, because both read from it.
            _config = _configService.Load();

            // Handlers are bound before the controls are filled, which is why
            // ApplyConfigToControls guards the autostart checkbox with _applyingConfig.
            BindEvents();
            ApplyConfigToWindow();
            ApplyConfigToControls();
            // The full list has to be loaded before restoring, since restored services are looked
            // up by name in AllServices; a configured service not found there is skipped.
            RefreshAllServices();
            RestoreMonitoredServicesFromConfig();
            RestoreMonitoredAppsFromConfig();
            RefreshMonitoredStatuses();
            RefreshMonitoredAppStatuses();
            UpdateHeader();

            // DispatcherTimer raises Tick on the UI thread, so the label can be set directly.
            _clockTimer = new System.Windows.Threading.DispatcherTimer();
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            _clockTimer.Tick += delegate(object s, EventArgs e)
            {
                TxtNowTime.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            };
            _clockTimer.Start();

            // Set once now so the clock isn't blank for the first second.
            TxtNowTime.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            AddInfo("程序已启动。");
            AddInfo("配置文件：" + _configService.ConfigFilePath);

            // Monitoring starts at launch only when the config asks for it and something was
            // restored; otherwise StartMonitoring would show its "nothing to monitor" box at
            // startup.
            bool hasItems = MonitoredServices.Count > 0 || MonitoredApps.Count > 0;
            if (_config.StartMonitoringOnLaunch && hasItems)
            {
                StartMonitoring();
            }
        }

        /// <summary>
        /// Wires every button, the search box, the engine and the tray to this window with
        /// anonymous delegates that are never detached.
        /// </summary>
        private void BindEvents()
        {
            BtnRefresh.Click += delegate(object s, RoutedEventArgs e) { RefreshAllServices(); };
            BtnAddMonitor.Click += delegate(object s, RoutedEventArgs e) { AddSelectedToMonitor(); };
            BtnRemoveMonitor.Click += delegate(object s, RoutedEventArgs e) { RemoveSelectedMonitorItems(); };
            BtnAddAppMonitor.Click += delegate(object s, RoutedEventArgs e) { AddApplicationMonitor(); };
            BtnRemoveAppMonitor.Click += delegate(object s, RoutedEventArgs e) { RemoveSelectedAppMonitorItems(); };
            BtnStart.Click += delegate(object s, RoutedEventArgs e) { StartMonitoring(); };
            BtnStop.Click += delegate(object s, RoutedEventArgs e) { StopMonitoring(); };
            BtnAbout.Click += delegate(object s, RoutedEventArgs e) { ShowAbout(); };
            BtnClearLog.Click += delegate(object s, RoutedEventArgs e) { ClearLogs(); };

            // Each keystroke re-runs the filter over the whole service list and then recounts the
            // matches.
            TxtSearch.TextChanged += delegate(object s, System.Windows.Controls.TextChangedEventArgs e)
            {
                _allServicesView.Refresh();
                UpdateSearchCount();
            };

            ChkAutoStart.Checked += delegate(object s, RoutedEventArgs e) { ApplyAutoStart(true); };
            ChkAutoStart.Unchecked += delegate(object s, RoutedEventArgs e) { ApplyAutoStart(false); };

            _monitorEngine.InfoRaised += delegate(object s, string e) { AddInfo(e); };
            _monitorEngine.WarnRaised += delegate(object s, string e) { AddWarn(e); };
            _monitorEngine.ErrorRaised += delegate(object s, string e) { AddError(e); };
            _monitorEngine.OkRaised += delegate(object s, string e) { AddOk(e); };
            // Keeps the header and the tray icon in step whenever the engine starts or stops.
            _monitorEngine.StateChanged += delegate(object s, EventArgs e)
            {
                UpdateHeader();
                _trayManager.SetStatus(_monitorEngine.IsRunning);
            };
            // Order matters here: engine values are copied first, then live status overwrites
            // Status while the engine's FailureCount stays, then applications are checked and
            // restarted, and the header is recomputed last from all of it.
            _monitorEngine.ServicesUpdated += delegate(object s, EventArgs e)
            {
                SyncEngineStateBackToUi();
                RefreshMonitoredStatuses();
                CheckApplications();
                RefreshMonitoredAppStatuses();
                UpdateHeader();
            };
            // Balloon tips only report engine outcomes; the log lines for the same events arrive
            // through the message events above.
            _monitorEngine.ServiceRecovered += delegate(object s, ServiceItem item)
            {
                _trayManager.ShowBalloon(
                    "服务已恢复",
                    item.ServiceName + " 已恢复运行。",
                    System.Windows.Forms.ToolTipIcon.Info);
            };
            _monitorEngine.ServiceFailed += delegate(object s, ServiceItem item)
            {
                _trayManager.ShowBalloon(
                    "服务恢复失败",
                    item.ServiceName + " 启动失败，请检查。",
                    System.Windows.Forms.ToolTipIcon.Warning);
            };

            // Undoes what MainWindow_StateChanged and MainWindow_Closing do when hiding to the
            // tray.
            _trayManager.ShowRequested += delegate(object s, EventArgs e)
            {
                Show();
                ShowInTaskbar = true;
                WindowState = WindowState.Normal;
                Activate();
            };
            // Brings a hidden window back before starting, since StartMonitoring may show message
            // boxes for an empty list or invalid fields.
            _trayManager.StartRequested += delegate(object s, EventArgs e)
            {
                if (!this.IsVisible)
                {
                    Show();
                    ShowInTaskbar = true;
                    WindowState = WindowState.Normal;
                    Activate();
                }
                StartMonitoring();
            };
            _trayManager.StopRequested += delegate(object s, EventArgs e) { StopMonitoring(); };
            // _realExit is set before Close so MainWindow_Closing lets the window close instead of
            // hiding it again.
            _trayManager.ExitRequested += delegate(object s, EventArgs e)
            {
                _realExit = true;
                Close();
            };

            this.StateChanged += new EventHandler(MainWindow_StateChanged);
            this.Closing += new CancelEventHandler(MainWindow_Closing);
        }

        /// <summary>
        /// Size and position are copied straight from the config as stored.
        /// </summary>
        private void ApplyConfigToWindow()
        {
            Width = _config.WindowWidth;
            Height = _config.WindowHeight;
            Left = _config.WindowLeft;
            Top = _config.WindowTop;
        }

        /// <summary>
        /// A null schedule falls back to a default MonitorSchedule. Times are written with
        /// TimeSpan.ToString, for example 07:00:00, which TryBuildScheduleFromUi parses back with
        /// the invariant culture. The autostart box shows AutoStartManager's actual state rather
        /// than the saved AutoStartWithWindows value.
        /// </summary>
        private void ApplyConfigToControls()
        {
            MonitorSchedule s = _config.Schedule ?? new MonitorSchedule();
            ChkMon.IsChecked = s.Monday;
            ChkTue.IsChecked = s.Tuesday;
            ChkWed.IsChecked = s.Wednesday;
            ChkThu.IsChecked = s.Thursday;
            ChkFri.IsChecked = s.Friday;
            ChkSat.IsChecked = s.Saturday;
            ChkSun.IsChecked = s.Sunday;
            TxtStartTime.Text = s.StartTime.ToString();
            TxtEndTime.Text = s.EndTime.ToString();
            TxtInterval.Text = _config.CheckIntervalSeconds.ToString();
            _applyingConfig = true;
            ChkAutoStart.IsChecked = _autoStartManager.IsEnabled();
            _applyingConfig = false;
            ChkMinimizeToTray.IsChecked = _config.MinimizeToTray;
            ChkStartMonitoringOnLaunch.IsChecked = _config.StartMonitoringOnLaunch;
            // The engine gets the saved interval now, so the subtitle's period is right before the
            // first start.
            _monitorEngine.SetIntervalSeconds(_config.CheckIntervalSeconds);
        }

        /// <summary>
        /// Rebuilds the full list while keeping ticks by name: a service is ticked again if it was
        /// ticked before or is already monitored. For example, if W3SVC was ticked and Spooler is
        /// monitored, both come back ticked after the reload. Any exception is logged instead of
        /// thrown.
        /// </summary>
        private void RefreshAllServices()
        {
            try
            {
                HashSet<string> selectedNames = new HashSet<string>(
                    AllServices.Where(x => x.Selected).Select(x => x.ServiceName));

                HashSet<string> monitoredNames = new HashSet<string>(
                    MonitoredServices.Select(x => x.ServiceName));

                // Fetched before Clear, so if enumeration throws, the grid keeps its previous
                // contents.
                List<ServiceItem> rawList = _serviceManager.GetAllServices();
                AllServices.Clear();

                foreach (ServiceItem item in rawList)
                {
                    item.Selected = selectedNames.Contains(item.ServiceName) || monitoredNames.Contains(item.ServiceName);
                    AllServices.Add(item);
                }

                _allServicesView.Refresh();
                UpdateSearchCount();
                RefreshMonitoredStatuses();
                UpdateHeader();
                AddInfo("已刷新服务列表。");
            }
            catch (Exception ex)
            {
                AddError("刷新服务列表失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Hides anything that isn't a ServiceItem. A blank or whitespace-only keyword shows every
        /// row. Otherwise a row matches on a case-insensitive substring of either name, so "spool"
        /// matches "Spooler".
        /// </summary>
        private bool FilterAllServices(object obj)
        {
            ServiceItem item = obj as ServiceItem;
            if (item == null) return false;

            string keyword = TxtSearch.Text == null ? string.Empty : TxtSearch.Text.Trim();
            if (string.IsNullOrEmpty(keyword)) return true;

            if (item.ServiceName != null && item.ServiceName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (item.DisplayName != null && item.DisplayName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        private void UpdateSearchCount()
        {
            // Counts by enumerating the filtered view, so only rows that pass FilterAllServices
            // are counted.
            int shown = _allServicesView.Cast<object>().Count();
            // Uses the same whitespace rule as the filter, so "   " shows the total rather than a
            // match count.
            if (string.IsNullOrWhiteSpace(TxtSearch.Text))
                TxtSearchCount.Text = string.Format("共 {0} 项", AllServices.Count);
            else
                TxtSearchCount.Text = string.Format("匹配 {0} / {1}", shown, AllServices.Count);
        }

        /// <summary>
        /// Copies every ticked row of the full list into the monitored list, skipping names already
        /// there (exact, case-sensitive comparison). The engine list is replaced and the config
        /// saved even when nothing new was added.
        /// </summary>
        private void AddSelectedToMonitor()
        {
            List<ServiceItem> source = AllServices.Where(x => x.Selected).ToList();
            if (source.Count == 0)
            {
                MessageBox.Show("请先在左侧勾选要监控的服务。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int added = 0;
            foreach (ServiceItem item in source)
            {
                if (MonitoredServices.Any(x => x.ServiceName == item.ServiceName))
                    continue;

                // A new item rather than the grid row, with Selected cleared and FailureCount
                // reset to 0.
                MonitoredServices.Add(new ServiceItem
                {
                    Selected = false,
                    ServiceName = item.ServiceName,
                    DisplayName = item.DisplayName,
                    Status = item.Status,
                    FailureCount = 0
                });
                added++;
            }

            SyncMonitorEngineServices();
            SaveConfig();
            UpdateHeader();

            if (added > 0)
                AddOk(string.Format("已添加 {0} 个服务到监控列表。", added));
            else
                AddWarn("所选服务都已经在监控列表中。");
        }

        /// <summary>
        /// Removes ticked monitored items and unticks the same names in the full list, so a later
        /// "add" doesn't bring them back.
        /// </summary>
        private void RemoveSelectedMonitorItems()
        {
            List<ServiceItem> selected = MonitoredServices.Where(x => x.Selected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("请先勾选要移除的监控服务。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (ServiceItem item in selected)
            {
                MonitoredServices.Remove(item);
                ServiceItem global = AllServices.FirstOrDefault(x => x.ServiceName == item.ServiceName);
                if (global != null) global.Selected = false;
            }

            _allServicesView.Refresh();
            SyncMonitorEngineServices();
            SaveConfig();
            UpdateHeader();
            AddWarn(string.Format("已移除 {0} 个监控服务。", selected.Count));
        }

        /// <summary>
        /// Derives every field from the chosen path: C:\Tools\agent.exe gives process and app name
        /// "agent" and working directory C:\Tools. Duplicates are judged by process name without
        /// regard to case, so two executables with the same file name in different folders count as
        /// one. New items restart automatically with no arguments.
        /// </summary>
        private void AddApplicationMonitor()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "选择需要监控的应用程序";
            dialog.Filter = "应用程序|*.exe";

            if (dialog.ShowDialog(this) != true)
                return;

            string exePath = dialog.FileName;
            string processName = Path.GetFileNameWithoutExtension(exePath);
            string appName = Path.GetFileNameWithoutExtension(exePath);
            string workingDir = Path.GetDirectoryName(exePath);

            if (MonitoredApps.Any(x => string.Equals(x.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("该应用已经在监控列表中。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MonitoredApps.Add(new MonitoredAppItem
            {
                Selected = false,
                AppName = appName,
                ProcessName = processName,
                ExecutablePath = exePath,
                Arguments = string.Empty,
                WorkingDirectory = workingDir,
                AutoRestart = true,
                RestartDelaySeconds = 0,
                Status = _appManager.IsRunning(processName) ? "Running" : "Stopped",
                FailureCount = 0
            });

            // Only saved and refreshed; the engine isn't told, because applications are checked by
            // CheckApplications in this window.
            SaveConfig();
            RefreshMonitoredAppStatuses();
            UpdateHeader();
            AddOk("已添加应用监控：" + appName);
        }

        private void RemoveSelectedAppMonitorItems()
        {
            List<MonitoredAppItem> selected = MonitoredApps.Where(x => x.Selected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("请先勾选要移除的应用监控项。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (MonitoredAppItem item in selected)
                MonitoredApps.Remove(item);

            SaveConfig();
            RefreshMonitoredAppStatuses();
            UpdateHeader();
            AddWarn(string.Format("已移除 {0} 个应用监控项。", selected.Count));
        }

        /// <summary>
        /// Checks in order that something is monitored, that both times parse, and that the
        /// interval is a whole number of at least 1; any failure shows a box and leaves the engine
        /// untouched.
        /// </summary>
        private void StartMonitoring()
        {
            if (MonitoredServices.Count == 0 && MonitoredApps.Count == 0)
            {
                MessageBox.Show("当前没有监控对象，请先添加需要监控的服务或应用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MonitorSchedule schedule;
            if (!TryBuildScheduleFromUi(out schedule))
                return;

            int interval;
            // "0", "-5" and "abc" are all rejected here, unlike SaveConfig, which quietly turns
            // them into 5.
            if (!int.TryParse(TxtInterval.Text.Trim(), out interval) || interval < 1)
            {
                MessageBox.Show("检测周期必须是大于等于 1 的整数。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The schedule, a fresh copy of the monitored list and the interval are set before
            // Start, so the first check uses the current UI values.
            _monitorEngine.SetSchedule(schedule);
            _monitorEngine.SetMonitoredServices(MonitoredServices.ToList());
            _monitorEngine.SetIntervalSeconds(interval);
            _monitorEngine.Start();

            BtnStart.IsEnabled = false;
            BtnStop.IsEnabled = true;
            _trayManager.SetStatus(true);

            // Checked once right away, because the engine's events cover applications only from
            // its first update onward.
            CheckApplications();
            SaveConfig();
            UpdateHeader();
        }

        /// <summary>
        /// After this, applications are no longer checked either, since CheckApplications runs only
        /// on start and on engine updates.
        /// </summary>
        private void StopMonitoring()
        {
            _monitorEngine.Stop();
            BtnStart.IsEnabled = true;
            BtnStop.IsEnabled = false;
            _trayManager.SetStatus(false);
            UpdateHeader();
        }

        /// <summary>
        /// Parses both times with the invariant culture, so "7:00" becomes 07:00:00; an unchecked
        /// or indeterminate day box counts as false. SaveConfig also calls this, so an unparsable
        /// time shows the same warning there.
        /// </summary>
        private bool TryBuildScheduleFromUi(out MonitorSchedule schedule)
        {
            schedule = null;
            TimeSpan start;
            if (!TimeSpan.TryParse(TxtStartTime.Text.Trim(), CultureInfo.InvariantCulture, out start))
            {
                MessageBox.Show("开始时间格式错误，请输入如 07:00:00。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            TimeSpan end;
            if (!TimeSpan.TryParse(TxtEndTime.Text.Trim(), CultureInfo.InvariantCulture, out end))
            {
                MessageBox.Show("结束时间格式错误，请输入如 23:59:59。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            schedule = new MonitorSchedule
            {
                Monday = ChkMon.IsChecked == true,
                Tuesday = ChkTue.IsChecked == true,
                Wednesday = ChkWed.IsChecked == true,
                Thursday = ChkThu.IsChecked == true,
                Friday = ChkFri.IsChecked == true,
                Saturday = ChkSat.IsChecked == true,
                Sunday = ChkSun.IsChecked == true,
                StartTime = start,
                EndTime = end
            };
            return true;
        }

        /// <summary>
        /// Reads the live status of each monitored service; an exception marks only that item
        /// "Unknown" and the loop goes on.
        /// </summary>
        private void RefreshMonitoredStatuses()
        {
            foreach (ServiceItem item in MonitoredServices)
            {
                try
                {
                    item.Status = _serviceManager.GetStatus(item.ServiceName);
                }
                catch
                {
                    item.Status = "Unknown";
                }
            }
        }

        /// <summary>
        /// Sets each application to "Running" or "Stopped" by process name, or "Error" if the check
        /// throws, and updates the application header count.
        /// </summary>
        private void RefreshMonitoredAppStatuses()
        {
            foreach (MonitoredAppItem item in MonitoredApps)
            {
                try
                {
                    bool running = _appManager.IsRunning(item.ProcessName);
                    item.Status = running ? "Running" : "Stopped";
                }
                catch
                {
                    item.Status = "Error";
                }
            }

            TxtAppsHeader.Text = string.Format("应用监控（{0}）", MonitoredApps.Count);
        }

        /// <summary>
        /// For each application: running means "Running"; stopped without AutoRestart only becomes
        /// "Stopped"; otherwise a start is attempted, and a failed start or exception adds one to
        /// FailureCount. The refresh at the end re-reads every process, so the status shown is
        /// whatever that check finds.
        /// </summary>
        private void CheckApplications()
        {
            foreach (MonitoredAppItem item in MonitoredApps)
            {
                try
                {
                    bool running = _appManager.IsRunning(item.ProcessName);
                    if (running)
                    {
                        item.Status = "Running";
                        continue;
                    }

                    item.Status = "Stopped";

                    if (!item.AutoRestart)
                        continue;

                    AddWarn(string.Format("检测到应用未运行：{0}，准备自动启动。", item.AppName));

                    string error;
                    bool ok = _appManager.StartApp(item.ExecutablePath, item.Arguments, item.WorkingDirectory, out error);

                    if (ok)
                    {
                        item.Status = "Starting";
                        AddOk(string.Format("应用已自动启动：{0}", item.AppName));
                    }
                    else
                    {
                        item.FailureCount++;
                        item.Status = "Error";
                        AddError(string.Format("应用启动失败：{0}，原因：{1}", item.AppName, error));
                    }
                }
                catch (Exception ex)
                {
                    item.FailureCount++;
                    item.Status = "Error";
                    AddError(string.Format("应用监控异常：{0}，原因：{1}", item.AppName, ex.Message));
                }
            }

            RefreshMonitoredAppStatuses();
            UpdateHeader();
        }

        /// <summary>
        /// Gives the engine a new List built from the current monitored items.
        /// </summary>
        private void SyncMonitorEngineServices()
        {
            _monitorEngine.SetMonitoredServices(MonitoredServices.ToList());
        }

        /// <summary>
        /// Copies Status and FailureCount from the engine's snapshot into the UI items, matched by
        /// service name; names missing from the snapshot are left unchanged. This is how service
        /// failure counts reach the header.
        /// </summary>
        private void SyncEngineStateBackToUi()
        {
            List<ServiceItem> snapshot = _monitorEngine.GetMonitoredServicesSnapshot();
            foreach (ServiceItem uiItem in MonitoredServices)
            {
                ServiceItem engItem = snapshot.FirstOrDefault(x => x.ServiceName == uiItem.ServiceName);
                if (engItem == null) continue;
                uiItem.Status = engItem.Status;
                uiItem.FailureCount = engItem.FailureCount;
            }
        }

        /// <summary>
        /// Restores only configured services that exist in AllServices, ticking their rows and
        /// adding fresh copies with FailureCount 0. Duplicate names in the config are added once,
        /// and the engine gets the result.
        /// </summary>
        private void RestoreMonitoredServicesFromConfig()
        {
            if (_config.MonitoredServices == null || _config.MonitoredServices.Count == 0)
                return;

            foreach (MonitoredServiceConfig cfg in _config.MonitoredServices)
            {
                ServiceItem source = AllServices.FirstOrDefault(x => x.ServiceName == cfg.ServiceName);
                if (source == null) continue;

                source.Selected = true;
                if (MonitoredServices.All(x => x.ServiceName != source.ServiceName))
                {
                    MonitoredServices.Add(new ServiceItem
                    {
                        Selected = false,
                        ServiceName = source.ServiceName,
                        DisplayName = source.DisplayName,
                        Status = source.Status,
                        FailureCount = 0
                    });
                }
            }

            SyncMonitorEngineServices();
        }

        /// <summary>
        /// Each configured app is keyed by a name from NormalizeProcessName on its process name and
        /// path. Entries that normalize to blank are skipped, and repeats are skipped too, compared
        /// case-insensitively.
        /// </summary>
        private void RestoreMonitoredAppsFromConfig()
        {
            if (_config.MonitoredApps == null || _config.MonitoredApps.Count == 0)
                return;

            foreach (MonitoredAppConfig cfg in _config.MonitoredApps)
            {
                string normalizedName = MonitoredAppItem.NormalizeProcessName(cfg.ProcessName, cfg.ExecutablePath);
                if (string.IsNullOrWhiteSpace(normalizedName))
                    continue;

                if (MonitoredApps.Any(x => string.Equals(x.ProcessName, normalizedName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                MonitoredApps.Add(MonitoredAppItem.FromConfig(cfg));
            }

            RefreshMonitoredAppStatuses();
            UpdateHeader();
        }

        /// <summary>
        /// Registers the running assembly's location for autostart and saves the config. On failure
        /// the error is logged and the checkbox stays where the user put it.
        /// </summary>
        private void ApplyAutoStart(bool enabled)
        {
            if (_applyingConfig) return;

            try
            {
                _autoStartManager.SetEnabled(enabled, System.Reflection.Assembly.GetExecutingAssembly().Location);
                AddInfo(enabled ? "已启用开机自启。" : "已关闭开机自启。");
                SaveConfig();
            }
            catch (Exception ex)
            {
                AddError("设置开机自启失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Any monitored item whose status isn't "Running" (case-insensitive) counts as abnormal,
        /// so "Stopped", "Unknown", "Error" and "Starting" all count. With 3 services (2 running)
        /// and 2 apps (1 running), it shows running 3, abnormal 2. Cumulative failures sum
        /// FailureCount over both lists.
        /// </summary>
        private void UpdateHeader()
        {
            int totalServices = AllServices.Count;
            int monitoredServices = MonitoredServices.Count;
            int monitoredApps = MonitoredApps.Count;

            int runningServices = MonitoredServices.Count(x =>
                string.Equals(x.Status, "Running", StringComparison.OrdinalIgnoreCase));

            int runningApps = MonitoredApps.Count(x =>
                string.Equals(x.Status, "Running", StringComparison.OrdinalIgnoreCase));

            int runningCount = runningServices + runningApps;

            int abnormalCount =
                (monitoredServices - runningServices) +
                (monitoredApps - runningApps);

            int failures =
                MonitoredServices.Sum(x => x.FailureCount) +
                MonitoredApps.Sum(x => x.FailureCount);

            TxtStats.Text = string.Format(
                "本机服务：{0}    已监控：{1}    应用监控：{2}    运行中：{3}    异常：{4}    累计异常：{5}",
                totalServices, monitoredServices, monitoredApps, runningCount, abnormalCount, failures);

            TxtMonitoredHeader.Text = string.Format("监控服务（{0}）", monitoredServices);
            TxtAppsHeader.Text = string.Format("应用监控（{0}）", monitoredApps);

            if (_monitorEngine.IsRunning)
            {
                TxtStatus.Text = "监控中";
                TxtStatus.Foreground = Brushes.ForestGreen;
                StatusDot.Fill = Brushes.ForestGreen;
            }
            else
            {
                TxtStatus.Text = "已停止";
                TxtStatus.Foreground = Brushes.Gray;
                StatusDot.Fill = Brushes.Gray;
            }

            // The last check time and period appear only while running and after the engine has
            // recorded at least one check.
            if (_monitorEngine.IsRunning && _monitorEngine.LastCheckTime.HasValue)
            {
                TxtSubTitle.Text = "Windows服务与应用监控    上次检测：" +
                                   _monitorEngine.LastCheckTime.Value.ToString("HH:mm:ss") +
                                   "    周期：" + _monitorEngine.IntervalSeconds.ToString() + " 秒";
            }
            else
            {
                TxtSubTitle.Text = "Windows服务与应用监控";
            }
        }

        /// <summary>
        /// Appends an entry and trims the log to 5000: the 5001st entry pushes out the oldest one,
        /// and each later entry removes one more. The list then scrolls to the newest entry.
        /// </summary>
        private void AddLog(string level, string message, Brush levelBrush)
        {
            Logs.Add(new LogEntry
            {
                Time = DateTime.Now,
                Level = level,
                Message = message,
                LevelBrush = levelBrush
            });
            if (Logs.Count > 5000)
                Logs.RemoveAt(0);

            ListLogs.ScrollIntoView(Logs.LastOrDefault());
        }

        /// <summary>
        /// Each level pairs a fixed tag with the brush its row is drawn in.
        /// </summary>
        private void AddInfo(string message) { AddLog("INFO", message, Brushes.DeepSkyBlue); }
        private void AddOk(string message) { AddLog("OK", message, Brushes.LimeGreen); }
        private void AddWarn(string message) { AddLog("WARN", message, Brushes.Orange); }
        private void AddError(string message) { AddLog("ERROR", message, Brushes.IndianRed); }

        /// <summary>
        /// One entry is logged right after clearing, so the list never sits empty.
        /// </summary>
        private void ClearLogs()
        {
            Logs.Clear();
            AddInfo("日志已清空。");
        }

        /// <summary>
        /// Rebuilds the whole AppConfig from the controls and collections instead of editing
        /// _config. Unparsable times save a default schedule; services are stored by name and
        /// display name only, so failure counts start at zero after a restart. _config is replaced
        /// before Save is called.
        /// </summary>
        private void SaveConfig()
        {
            MonitorSchedule schedule;
            if (!TryBuildScheduleFromUi(out schedule))
                schedule = new MonitorSchedule();

            // TryParse overwrites the 5 with 0 on failure, so "abc" becomes 0 and then 5; "-3"
            // also becomes 5.
            int interval = 5;
            int.TryParse(TxtInterval.Text.Trim(), out interval);
            if (interval < 1) interval = 5;

            AppConfig configObj = new AppConfig
            {
                Schedule = schedule,
                CheckIntervalSeconds = interval,
                AutoStartWithWindows = ChkAutoStart.IsChecked == true,
                MinimizeToTray = ChkMinimizeToTray.IsChecked == true,
                StartMonitoringOnLaunch = ChkStartMonitoringOnLaunch.IsChecked == true,
                WindowWidth = this.Width,
                WindowHeight = this.Height,
                // A minimised window sits at off-screen coordinates, so its restored position is saved.
                WindowLeft = WindowState == WindowState.Minimized ? RestoreBounds.Left : Left,
                WindowTop = WindowState == WindowState.Minimized ? RestoreBounds.Top : Top,
                MonitoredServices = MonitoredServices.Select(x => new MonitoredServiceConfig
                {
                    ServiceName = x.ServiceName,
                    DisplayName = x.DisplayName
                }).ToList(),
                MonitoredApps = MonitoredApps.Select(x => x.ToConfig()).ToList()
            };

            _config = configObj;
            _configService.Save(configObj);
        }

        private void ShowAbout()
        {
            MessageBox.Show(
                "服务监控工具\r\n\r\n" +
                "功能：服务扫描、服务搜索、监控计划、自动恢复、应用监控、日志输出、托盘、配置保存、开机自启\r\n\r\n" +
                "作者：示例作者\r\n" +
                "配置文件位置：\r\n" + _configService.ConfigFilePath,
                "关于",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// With the tray option on, minimizing hides the window and takes it off the taskbar; the
        /// tray's show request brings it back.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && ChkMinimizeToTray.IsChecked == true)
            {
                Hide();
                ShowInTaskbar = false;
                _trayManager.ShowBalloon(
                    "服务监控工具",
                    "程序已最小化到托盘。",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Without a tray exit and with the tray option on, closing is cancelled and the window
        /// hides with settings saved. Otherwise the window really closes: settings are saved, then
        /// the clock, the engine and the tray icon are stopped.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!_realExit && ChkMinimizeToTray.IsChecked == true)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                _trayManager.ShowBalloon(
                    "服务监控工具",
                    "程序仍在后台运行。",
                    System.Windows.Forms.ToolTipIcon.Info);
                SaveConfig();
            }
            else
            {
                // Save errors are swallowed here so the window can still close and the timer,
                // engine and tray below are still shut down.
                try
                {
                    SaveConfig();
                }
                catch
                {
                }

                _clockTimer.Stop();
                _monitorEngine.Stop();
                _trayManager.Dispose();
            }
        }
    }
}
