/*
 * Runs one training session on screen: the constructor takes sign-in or status data, fixes the
 * session start time, saves it as the active training and starts a one-second timer. Each tick
 * counts down to the next photo and refreshes the displays; at zero it captures a frame and
 * uploads it, then restarts the countdown. Signing out goes through a QR window whose callback
 * ends the session. Minimizing or closing only hides the window, so timing continues.
 */
using Newtonsoft.Json.Linq;
using SimulatorTiming.Services;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SimulatorTiming.Views
{
    /// <summary>训练计时：显示学员与计时，按间隔拍照上传，结束训练时拍照签退。</summary>
    public partial class TimingWindow : Window
    {
        private readonly SimulatorRegInfo _reg;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// True while TakePhotoAsync runs. Ticks keep firing during its awaits, so this pauses the
        /// countdown and stops a second capture from starting.
        /// </summary>
        private bool _capturing;

        /// <param name="data">签到结果或 /simulator/trainStatus 数据：studentName、subject、classid、elapsedSeconds、photo、userId</param>
        public TimingWindow(SimulatorRegInfo reg, JToken data)
        {
            InitializeComponent();
            _reg = reg;
            StateChanged += OnStateChangedLocal;

            string classId = data?.Value<string>("classid") ?? "";
            var active = LocalStore.LoadActive();
            TrainSession.IsTraining = true;
            TrainSession.StudentName = data?.Value<string>("studentName") ?? "";
            TrainSession.Subject = data?.Value<string>("subject") ?? "";
            TrainSession.UserId = data?.Value<string>("userId") ?? "";
            TrainSession.ClassId = classId;
            TrainSession.NextPhotoRemain = LocalStore.LoadSettings().PhotoIntervalSeconds;
            // 未授权时训练全程不计时；程序重启后同一课堂沿用原开始时间
            if (!LicenseService.TimingEnabled())
                TrainSession.StartEpochUtc = 0;
            else if (active != null && active.ClassId == classId)
                TrainSession.StartEpochUtc = active.StartEpochUtc;
            else
                TrainSession.StartEpochUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (data?.Value<long?>("elapsedSeconds") ?? 0) * 1000;
            // Saving after the start time is chosen lets a restart with the same classid resume
            // it. For example, elapsedSeconds 90 on a new class saves now minus 90000 ms, so the
            // display opens at 1:30.
            LocalStore.SaveActive(new ActiveTraining
            {
                UserId = TrainSession.UserId,
                StudentName = TrainSession.StudentName,
                Subject = TrainSession.Subject,
                ClassId = classId,
                StartEpochUtc = TrainSession.StartEpochUtc
            });

            TxtDevnum.Text = "终端编号：" + reg.Devnum;
            TxtStudent.Text = "学员：" + TrainSession.StudentName;
            TxtSubject.Text = "科目" + TrainSession.Subject;
            string photo = data?.Value<string>("photo");
            if (!string.IsNullOrEmpty(photo))
            {
                // ToBitmapSource disposes the Bitmap and returns null if conversion fails; the
                // stream is disposed after the conversion.
                using (var ms = new MemoryStream(Convert.FromBase64String(photo)))
                    ImgPhoto.Source = ToBitmapSource(new Bitmap(ms));
            }

            // DispatcherTimer ticks on the UI thread, so Timer_Tick may change controls directly.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
            ShowState();
        }

        private void ShowState()
        {
            TxtElapsed.Text = TrainSession.FormatElapsed();
            // Negative counts are clamped to zero. The mm part holds only the minutes component,
            // so 300 s shows "05:00" and 3700 s shows "01:40".
            TxtNextPhoto.Text = "距下次拍照：" + TimeSpan.FromSeconds(Math.Max(0, TrainSession.NextPhotoRemain)).ToString(@"mm\:ss");
        }

        private async void Timer_Tick(object sender, EventArgs e)
        {
            if (!_capturing) TrainSession.NextPhotoRemain--;
            ShowState();
            App.RefreshStatus();
            // _capturing is checked again so that a tick during a capture does not start another
            // one.
            if (TrainSession.NextPhotoRemain <= 0 && !_capturing) await TakePhotoAsync();
        }

        /// <summary>到点拍照：打开摄像头，跳过过暗的帧，抓拍后上传，然后重新倒计时。</summary>
        private async Task TakePhotoAsync()
        {
            // This is set before the first await, so later ticks skip both the countdown and the
            // capture.
            _capturing = true;
            TxtPhoto.Text = "正在拍照...";
            try
            {
                string photo = null;
                using (var camera = new CameraService())
                {
                    if (!camera.Start(LocalStore.LoadSettings().CameraIndex))
                    {
                        TxtPhoto.Text = "未检测到USB摄像头，本次未拍照";
                        // Returning here still runs finally, which restarts the countdown.
                        return;
                    }
                    // The code makes up to 8 tries 220 ms apart, about 1.76 s in total, and keeps
                    // the first frame that is not dark.
                    for (int i = 0; i < 8 && string.IsNullOrEmpty(photo); i++)
                    {
                        await Task.Delay(220);
                        if (!camera.IsLatestFrameDark()) photo = camera.CaptureBase64Jpeg();
                    }
                }
                // The camera is already disposed here, before the upload starts.
                if (string.IsNullOrEmpty(photo))
                {
                    TxtPhoto.Text = "未获取到清晰照片，本次未上传";
                    return;
                }
                await SimulatorService.ProcessPhotoAsync(photo, TrainSession.ClassId, _reg.Sim);
                TxtPhoto.Text = "拍照上传成功 " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (ApiException ex)
            {
                // Only ApiException is shown here; finally still resets the countdown.
                TxtPhoto.Text = "拍照上传失败：" + ex.Message;
            }
            finally
            {
                // The interval is read from settings again, so a changed setting applies from the
                // next cycle.
                TrainSession.NextPhotoRemain = LocalStore.LoadSettings().PhotoIntervalSeconds;
                _capturing = false;
            }
        }

        private void BtnSignOut_Click(object sender, RoutedEventArgs e)
        {
            // The session keeps running until the QR window calls OnSignedOut.
            new QrWindow(_reg.Sim, "2", OnSignedOut, TrainSession.UserId, TrainSession.StudentName) { Owner = this }.Show();
        }

        private void OnSignedOut(JToken data)
        {
            // The timer stops before the session ends and the saved active record is cleared, so
            // no later tick shows an ended session and a restart does not resume it.
            _timer.Stop();
            TrainSession.End();
            LocalStore.ClearActive();
            App.RefreshStatus();
            App.ShowMain();
        }

        // 最小化或关闭：收起到右侧悬浮面板，训练计时不停
        private void OnStateChangedLocal(object sender, EventArgs e)
        {
            // StateChanged also fires for maximize and restore; only minimize is handled here.
            if (WindowState != WindowState.Minimized) return;
            // Resetting to Normal before hiding means the window does not reappear minimized.
            WindowState = WindowState.Normal;
            Hide();
            App.MinimizeToTray();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window and its timer alive behind the tray.
            e.Cancel = true;
            Hide();
            App.MinimizeToTray();
        }

        /// <summary>摄像头帧转为已冻结的 BitmapSource，转换后释放该帧；无法转换时返回 null。</summary>
        public static BitmapSource ToBitmapSource(Bitmap bmp)
        {
            // Any conversion error gives null, and finally disposes the frame in both cases.
            try { return QrWindow.BitmapSourceFromBitmap(bmp); }
            catch { return null; }
            finally { bmp?.Dispose(); }
        }
    }
}
