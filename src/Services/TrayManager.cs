/*
 * Puts an icon with a four-entry menu in the notification area and turns menu clicks and a
 * double-click into events, leaving every action to the subscribers; SetStatus keeps the Start and
 * Stop entries and the tooltip in line with the monitoring state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ServiceMonitorPro.Wpf.Services
{
    public class TrayManager : IDisposable
    {
        private const string BaseText = "服务监控工具";

        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private readonly ToolStripMenuItem _startItem;
        private readonly ToolStripMenuItem _stopItem;

        public event EventHandler ShowRequested;
        public event EventHandler StartRequested;
        public event EventHandler StopRequested;
        public event EventHandler ExitRequested;

        public TrayManager()
        {
            _menu = new ContextMenuStrip();
            _menu.Items.Add("显示主界面", null, delegate(object s, EventArgs e) { Raise(ShowRequested); });
            _startItem = (ToolStripMenuItem)_menu.Items.Add("开始监控", null, delegate(object s, EventArgs e) { Raise(StartRequested); });
            _stopItem = (ToolStripMenuItem)_menu.Items.Add("停止监控", null, delegate(object s, EventArgs e) { Raise(StopRequested); });
            _menu.Items.Add("退出", null, delegate(object s, EventArgs e) { Raise(ExitRequested); });
            // Stop starts disabled to match the not-running state before the first SetStatus call.
            _stopItem.Enabled = false;

            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = SystemIcons.Application;
            _notifyIcon.Text = BaseText;
            _notifyIcon.ContextMenuStrip = _menu;
            _notifyIcon.DoubleClick += delegate(object s, EventArgs e) { Raise(ShowRequested); };
            // The icon appears as soon as the manager is built, not when a window opens.
            _notifyIcon.Visible = true;
        }

        public void SetStatus(bool running)
        {
            _startItem.Enabled = !running;
            _stopItem.Enabled = running;
            _notifyIcon.Text = BaseText + (running ? " - 监控中" : " - 已停止");
        }

        public void ShowBalloon(string title, string text, ToolTipIcon icon)
        {
            _notifyIcon.ShowBalloonTip(3000, title, text, icon);
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _menu.Dispose();
        }

        private void Raise(EventHandler handler)
        {
            // Subscribers run synchronously on the thread that handled the click.
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
