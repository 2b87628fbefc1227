/*
 * Shows an available update's version and notes, then on request downloads the installer with live
 * percentage progress, launches it and shuts the application down. The _updating flag blocks
 * repeated clicks and tells OnClosing whether a close comes from the install path; when the update
 * is forced, any other close ends the application.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SimulatorTiming.Services;

namespace SimulatorTiming.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _info;
        /// <summary>
        /// Set for the whole download-and-install run and cleared only when the download fails.
        /// </summary>
        private bool _updating;
        public UpdateWindow(UpdateInfo info)
        {
            InitializeComponent();
            _info = info;
            VersionText.Text = $"发现新版本 v{info.Version}(当前 v{UpdateService.CurrentVersion})";
            NotesText.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "本次更新包含功能优化与问题修复。" : info.ReleaseNotes;
            if (info.ForceUpdate) { LaterBtn.Visibility = Visibility.Collapsed; ForceTip.Visibility = Visibility.Visible; }
        }
        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_updating) return; _updating = true;
            UpdateBtn.IsEnabled = false; LaterBtn.IsEnabled = false; UpdateBtn.Content = "下载中...";
            ProgressPanel.Visibility = Visibility.Visible;
            try
            {
                // Progress<int> posts callbacks to the UI thread captured here, so the bar can be
                // set directly.
                var progress = new Progress<int>(p => { DownloadBar.Value = p; ProgressText.Text = $"{p}%"; });
                string setupPath = await UpdateService.DownloadAsync(_info, progress);
                UpdateBtn.Content = "正在安装..."; ProgressText.Text = "下载完成";
                Process.Start(new ProcessStartInfo { FileName = setupPath, Arguments = "/VERYSILENT /NORESTART /CLOSEAPPLICATIONS", UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                // Restores the buttons so the user can retry or, if allowed, choose Later.
                _updating = false; UpdateBtn.IsEnabled = true; LaterBtn.IsEnabled = true; UpdateBtn.Content = "立即更新";
                ProgressPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show(this, "更新包下载失败,请检查网络后重试。", "更新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void Later_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Closing a forced-update window without updating quits the application.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        { if (_info.ForceUpdate && !_updating) Application.Current.Shutdown(); base.OnClosing(e); }
    }
}
