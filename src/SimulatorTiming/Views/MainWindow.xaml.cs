/*
 * Runs the bound terminal's main screen: the constructor loads the stored registration, and the
 * Loaded handler either switches to registration when none exists or fills the labels, starts a
 * background update check, resumes timing if the server reports a session in progress, and then
 * lists the cameras. Minimizing or closing never ends the window; both hide it and hand over to
 * the tray panel. The chosen camera is kept in local settings as a list index, which the sign-in
 * photo window reads later. Sign-in opens the QR window in mode "1", and its callback opens the
 * timing view with the returned data.
 */
using SimulatorTiming.Services;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace SimulatorTiming.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; null means the terminal is not bound. Unregistering does
        /// not change this field; it clears the store and switches to the registration screen
        /// instead.
        /// </summary>
        private readonly SimulatorRegInfo _reg;

        public MainWindow()
        {
            InitializeComponent();
            _reg = LocalStore.LoadReg();
            Loaded += MainWindow_Loaded;
            StateChanged += OnStateChangedLocal;
        }

        /// <summary>
        /// The state is set back to Normal before hiding so the window comes back normal, not
        /// minimized, when it is restored from the tray.
        /// </summary>
        private void OnStateChangedLocal(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
                Hide();
                App.MinimizeToTray();
            }
        }

        /// <summary>
        /// If another handler has already cancelled the close, the window is left as it is;
        /// otherwise the close is cancelled and the window is hidden to the tray.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (e.Cancel)
                return;
            e.Cancel = true;
            Hide();
            App.MinimizeToTray();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a registration nothing else runs, including the camera list.
            if (_reg == null)
            {
                App.ShowRegister();
                return;
            }

            TxtDevice.Text = _reg.Devnum;
            TxtDevnum.Text = "终端编号：" + _reg.Devnum;
            TxtSchool.Text = "所属驾校：" + _reg.SchoolName;
            TxtSim.Text = "SIM卡号：" + _reg.Sim;
            TxtTip.Text =
                "提示：点击「模拟签到」弹出二维码，学员用手机扫码登录，\n" +
                "登录后在模拟器上选择科目并用本机摄像头拍照完成签到，随即开始计时。\n" +
                "最小化或关闭本窗口将收起到屏幕右侧悬浮面板，训练计时不停。";

            // The returned task is discarded so the update check runs alongside the status query;
            // failures are swallowed inside CheckUpdateAsync.
            _ = CheckUpdateAsync();

            try
            {
                var status = await SimulatorService.TrainStatusAsync(_reg.Sim);
                // Timing opens only for a literal true; a missing key, null or false falls
                // through. Any error is ignored so the camera list still loads.
                if (status?["training"]?.ToObject<bool>() == true)
                {
                    App.OpenTiming(_reg, status);
                }
            }
            catch { }

            ReloadCameras();
        }

        // ========== 摄像头选择 ==========

        private void ReloadCameras()
        {
            int saved = LocalStore.LoadSettings().CameraIndex;
            var names = CameraService.ListDevices();
            // The handler is detached while items are rebuilt so Clear and the SelectedIndex
            // assignments do not overwrite the saved index, for example with 0 for the placeholder
            // item.
            ComboCam.SelectionChanged -= ComboCam_SelectionChanged;
            ComboCam.Items.Clear();
            if (names.Length == 0)
            {
                ComboCam.Items.Add("未检测到摄像头");
                ComboCam.SelectedIndex = 0;
                ComboCam.IsEnabled = false;
                TxtCamHint.Text = "未检测到 USB 摄像头，请检查连接后刷新。";
            }
            else
            {
                foreach (var n in names) ComboCam.Items.Add(n);
                // A saved index outside the current list falls back to the first device: saved 2
                // with two cameras selects 0. The fallback is not written back until the user
                // changes the selection.
                int sel = (saved >= 0 && saved < names.Length) ? saved : 0;
                ComboCam.SelectedIndex = sel;
                ComboCam.IsEnabled = true;
                TxtCamHint.Text = string.Format("共检测到 {0} 路摄像头，请选择签到/抓拍使用的一路（当前：{1}）", names.Length, names[sel]);
            }
            ComboCam.SelectionChanged += ComboCam_SelectionChanged;
        }

        private void ComboCam_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only the position is stored, so if the device order changes, the same index points
            // at another camera.
            int sel = ComboCam.SelectedIndex;
            if (sel < 0) return;
            var s = LocalStore.LoadSettings();
            s.CameraIndex = sel;
            LocalStore.SaveSettings(s);
        }

        private void BtnCamRefresh_Click(object sender, RoutedEventArgs e)
        {
            ReloadCameras();
        }

        private void BtnCamTest_Click(object sender, RoutedEventArgs e)
        {
            int sel = ComboCam.SelectedIndex;
            if (sel < 0) return;
            var dlg = new CameraSettingsWindow(sel) { Owner = this };
            dlg.ShowDialog();
            // The list is reloaded after the dialog closes so the combo box and hint match the
            // devices present.
            ReloadCameras();
        }

        private void BtnSignIn_Click(object sender, RoutedEventArgs e)
        {
            // "1" selects sign-in mode; the callback receives the timing data built by the QR
            // window.
            var win = new QrWindow(_reg.Sim, "1", OnSignInArrived)
            {
                Owner = this
            };
            win.Show();
        }

        private async Task CheckUpdateAsync()
        {
            try
            {
                var info = await UpdateService.CheckAsync();
                if (info == null)
                    return;
                // The dialog is shown through the dispatcher on the UI thread; ShowDialog blocks
                // until the user closes it.
                Dispatcher.Invoke(() =>
                {
                    new UpdateWindow(info) { Owner = this }.ShowDialog();
                });
            }
            catch { }
        }

        private void OnSignInArrived(Newtonsoft.Json.Linq.JToken data)
        {
            App.OpenTiming(_reg, data);
        }

        private void HlNet48_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link is opened through the shell and failures are ignored; Handled stops the
            // hyperlink's own navigation.
            try { System.Diagnostics.Process.Start(e.Uri.ToString()); } catch { }
            e.Handled = true;
        }

        private async void BtnUnregister_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要注销当前终端吗？注销后需要重新绑定才能使用。",
                    "注销确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            if (_reg != null)
            {
                // The server call is best-effort; the local record is cleared even if it fails.
                try { await SimulatorService.UnregisterAsync(_reg.Sim); }
                catch { }
            }

            LocalStore.ClearReg();
            App.ShowRegister();
        }
    }
}
