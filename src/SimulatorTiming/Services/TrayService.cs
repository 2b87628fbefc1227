/*
 * Owns the tray icon and its menu and reports the user's choices through OpenMainRequested and
 * ExitRequested rather than acting on them itself. Init builds the icon once, and Dispose removes
 * it. UpdateStatus copies TrainSession into the tooltip and the disabled status item; the owner
 * has to call it repeatedly to keep them current.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace SimulatorTiming.Services
{
    /// <summary>系统托盘：图标提示、右键菜单（打开主界面/退出）、气泡通知。</summary>
    public class TrayService : IDisposable
    {
        private NotifyIcon _icon;
        private ToolStripMenuItem _statusItem;

        public event Action OpenMainRequested;
        public event Action ExitRequested;

        public void Init()
        {
            // A second call keeps the first icon and menu.
            if (_icon != null) return;

            var menu = new ContextMenuStrip();
            _statusItem = new ToolStripMenuItem("当前设备没有学员在培训") { Enabled = false };
            menu.Items.Add(_statusItem);
            menu.Items.Add(new ToolStripSeparator());
            var openItem = new ToolStripMenuItem("打开软件");
            openItem.Click += (s, e) => OpenMainRequested?.Invoke();
            menu.Items.Add(openItem);
            menu.Items.Add(new ToolStripSeparator());
            var exitItem = new ToolStripMenuItem("退出程序");
            exitItem.Click += (s, e) => ExitRequested?.Invoke();
            menu.Items.Add(exitItem);

            _icon = new NotifyIcon
            {
                Text = "模拟器计时终端",
                Icon = LoadIcon(),
                Visible = true,
                ContextMenuStrip = menu
            };
            _icon.DoubleClick += (s, e) => OpenMainRequested?.Invoke();
        }

        public void UpdateStatus()
        {
            // Does nothing before Init or after Dispose.
            if (_icon == null) return;
            string text;
            if (TrainSession.IsTraining)
            {
                text = TrainSession.StudentName + " 训练中 " + TrainSession.FormatElapsed()
                       + " | 下次拍照 " + FormatRemain(TrainSession.NextPhotoRemain);   // notify 文本限 63 字符，详情见菜单项
                _statusItem.Text = "学员 " + TrainSession.StudentName + " 训练中 " + TrainSession.FormatElapsed();
            }
            else
            {
                text = "模拟器计时终端 - 当前设备没有学员在培训";
                _statusItem.Text = "当前设备没有学员在培训";
            }
            // Cut to 63 characters so the value stays within the length limit of NotifyIcon.Text.
            _icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        public void Balloon(string title, string message)
        {
            if (_icon == null) return;
            // Shown for 3000 ms; any failure is ignored, so a notification never interrupts the
            // caller.
            try { _icon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info); } catch { }
        }

        /// <summary>
        /// Negative values show as 00:00:00. hh is the hours part within a day, so 720 gives
        /// 00:12:00, and a day or more drops the whole days.
        /// </summary>
        private static string FormatRemain(int seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString("hh\\:mm\\:ss");

        /// <summary>
        /// Loads the icon from the WPF application resources and falls back to the generic
        /// application icon when the resource is missing or fails to load.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/Assets/logo.ico");
                var resource = System.Windows.Application.GetResourceStream(uri);
                if (resource != null) return new Icon(resource.Stream);
            }
            catch { }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            if (_icon != null)
            {
                // Hidden before disposal so the icon leaves the tray at once.
                _icon.Visible = false;
                _icon.Dispose();
                _icon = null;
            }
        }
    }
}
