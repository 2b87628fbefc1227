/*
 * Runs student sign-in (type "1") and sign-out (type "2") at the simulator. The normal path
 * requests a login scene and QR content, draws the code, and polls the login status every 2.5
 * seconds until it is confirmed, expired or cancelled. On confirmation, the session switches to
 * the student's token and the camera preview starts. A sign-out with a known user id skips
 * straight to the camera. The proceed button grabs a frame that is not too dark, submits it and
 * closes the window. Sign-in passes a new timing object to the callback; sign-out passes null and
 * restores the terminal token. Closing the window cancels polling and releases the camera.
 */
using Newtonsoft.Json.Linq;
using SimulatorTiming.Services;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SimulatorTiming.Views
{
    /// <summary>模拟器扫码登录：展示二维码 → 学员扫码 → 轮询登录状态 → 拍照确认</summary>
    public partial class QrWindow : Window
    {
        private readonly string _sim;
        private readonly string _type; // 1 签到 / 2 签退
        private readonly Action<JToken> _onArrive;
        /// <summary>
        /// Created only after the QR code is shown; cancelled when a login arrives or the window
        /// closes.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The login scene returned with the QR code; it is the key for every status query.
        /// </summary>
        private string _scene;

        /// <summary>
        /// Passes no preset user, so this overload always takes the QR path.
        /// </summary>
        public QrWindow(string sim, string type, Action<JToken> onArrive) : this(sim, type, onArrive, null, null) { }

        private readonly CameraService _camera = new CameraService();
        private string _studentName = "";
        private string _userId = "";
        /// <summary>
        /// Set once a photo is captured, so later preview frames do not replace it.
        /// </summary>
        private bool _showCaptured = false;

        public QrWindow(string sim, string type, Action<JToken> onArrive, string presetUserId, string presetName)
        {
            InitializeComponent();
            _sim = sim;
            _type = type;
            _onArrive = onArrive;
            BtnProceed.Content = type == "1" ? "开始签到" : "结束训练";
            if (type == "1")
            {
                ComboSubject.Visibility = Visibility.Visible;
                ComboSubject.SelectedIndex = 0; // 默认第一项科目
            }
            // Runs at any stage; before polling starts, _cts is null and only the camera is
            // released.
            Closed += (s, e) => { _cts?.Cancel(); _camera.Dispose(); };

            // ★ 已知学员签退时直接进入拍照，跳过扫码。
            if (type == "2" && !string.IsNullOrEmpty(presetUserId))
            {
                _userId = presetUserId;
                _studentName = string.IsNullOrEmpty(presetName) ? "学员" : presetName;
                TxtTitle.Text = "学员签退 - 现场确认";
                TxtStatus.Text = "已识别学员，无需扫码，请学员正对摄像头";
                TxtStudent.Text = "学员：" + _studentName;
                MiniHost.Visibility = Visibility.Collapsed;
                QrHost.Visibility = Visibility.Collapsed;
                LoginPanel.Visibility = Visibility.Visible;
                StartCamera();
                return;
            }

            TxtTitle.Text = type == "1" ? "学员签到 - 扫码登录" : "学员签退 - 扫码登录";
            TxtStatus.Text = "正在生成二维码...";

            // Not awaited; LoadAsync catches its own errors and reports them in the status text.
            LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                var data = await SimulatorService.ScanLoginQrcodeAsync();
                _scene = data?.Value<string>("scene");
                string qrContent = data?.Value<string>("qrContent");
                // Both values are needed: the scene for polling and the content for the image.
                if (string.IsNullOrEmpty(_scene) || string.IsNullOrEmpty(qrContent))
                {
                    TxtStatus.Text = "生成二维码失败：未获取到登录场景";
                    return;
                }
                var bmp = QrService.Create(qrContent, 16);
                ImgQr.Source = BitmapSourceFromBitmap(bmp);
                TxtStatus.Text = "用小程序内【扫一扫】扫上方二维码完成登录\n" +
                                 (_type == "1" ? "登录后在模拟器上选择科目并拍照即可签到" : "登录后在模拟器上拍照即可签退");

                // The poll loop and OnLoginArrived share this source, so a confirmed login stops
                // further queries.
                _cts = new CancellationTokenSource();
                PollLoginAsync(_cts.Token);
            }
            catch (ApiException ex)
            {
                TxtStatus.Text = "生成二维码失败：" + ex.Message;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "生成二维码失败：" + ex.Message;
            }
        }

        private async Task PollLoginAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The first query runs 2.5 seconds after the code appears. Cancelling during
                    // the delay throws TaskCanceledException, which ends the loop quietly below.
                    await Task.Delay(2500, token);
                    JToken data;
                    try { data = await SimulatorService.ScanLoginStatusAsync(_scene); }
                    catch (Exception ex)
                    {
                        // 网络或服务异常：提示后继续轮询，不能就此停止
                        Dispatcher.Invoke(() => TxtStatus.Text = "查询登录状态失败（" + ex.Message + "），稍后自动重试");
                        continue;
                    }
                    // Any status other than confirmed or expired, including a missing one, keeps
                    // the loop going.
                    string st = data?["status"]?.ToString();
                    if (st == "confirmed")
                    {
                        Dispatcher.Invoke(() => OnLoginArrived(data));
                        return;
                    }
                    if (st == "expired")
                    {
                        Dispatcher.Invoke(() => TxtStatus.Text = "二维码已过期，请重新生成后扫码");
                        return;
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>扫码登录成功后展示学员姓名与摄像头画面，等待确认。</summary>
        private void OnLoginArrived(JToken data)
        {
            // Stops polling once the student has logged in.
            _cts?.Cancel();
            // The first non-null field wins. If realName is null and real_name is "", the empty
            // string is taken, and the next line replaces it with the default label.
            _studentName = data?["realName"]?.ToString()
                           ?? data?["real_name"]?.ToString()
                           ?? data?["nickname"]?.ToString()
                           ?? data?["name"]?.ToString()
                           ?? "";
            if (string.IsNullOrEmpty(_studentName)) _studentName = "学员";
            // Empty when absent; it is sent with the sign request later.
            _userId = data?.Value<string>("userId") ?? "";
            // ★ 切换为学员的 token
            SessionService.ApplyUserToken(data?["token"]?.ToString());
            TxtStudent.Text = "学员：" + _studentName;

            MiniHost.Visibility = Visibility.Collapsed;
            QrHost.Visibility = Visibility.Collapsed;
            LoginPanel.Visibility = Visibility.Visible;
            TxtStatus.Text = "学员已登录，请正对摄像头";

            StartCamera();
        }

        private void StartCamera()
        {
            int camIdx = LocalStore.LoadSettings().CameraIndex;
            // If the camera fails to start, proceeding is disabled and no frame handler is
            // attached.
            if (!_camera.Start(camIdx))
            {
                TxtCamTip.Text = "未检测到USB摄像头，请检查连接后重试。";
                BtnProceed.IsEnabled = false;
                return;
            }
            // Frames are queued to the UI thread without waiting. Conversion errors are ignored so
            // one bad frame does not stop the preview.
            _camera.FrameReady += (bmp) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (_showCaptured) return; // 已拍照则保留照片画面
                        var bs = TimingWindow.ToBitmapSource(bmp);
                        if (bs != null) ImgCam.Source = bs;
                    }
                    catch { }
                }));
            };
            TxtCamTip.Text = "请学员对准摄像头，点击「" + (_type == "1" ? "开始签到" : "结束训练") + "」完成人脸拍摄";
        }


        private async void BtnProceed_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the request is pending. Every failure path calls ResetBtn, and
            // success closes the window.
            BtnProceed.IsEnabled = false;
            BtnProceed.Content = "处理中...";
            try
            {
                if (!_camera.IsRunning)
                {
                    TxtStatus.Text = "摄像头未就绪，请稍候或检查连接";
                    Speak("摄像头未就绪，请检查连接后重试");
                    ResetBtn();
                    return;
                }
                // 循环抓拍，跳过过暗的帧，最多尝试 8 次。
                string photo = null;
                // Up to 8 tries, 220 ms apart. If the first two frames are dark and the third
                // captures, the photo is taken after 440 ms of waiting.
                for (int i = 0; i < 8; i++)
                {
                    if (!_camera.IsRunning) break;            // 相机已关则停止
                    if (!_camera.IsLatestFrameDark())         // 不是过暗的黑屏帧
                    {
                        photo = _camera.CaptureBase64Jpeg();
                        if (!string.IsNullOrEmpty(photo)) break;
                    }
                    System.Threading.Thread.Sleep(220);
                }
                // Empty when every frame was dark, capture returned nothing or the camera stopped.
                if (string.IsNullOrEmpty(photo))
                {
                    TxtStatus.Text = "未获取到清晰照片，请正对摄像头后重试";
                    Speak("未获取到清晰照片，请正对摄像头后重试");
                    ResetBtn();
                    return;
                }

                // 已采集：展示照片，签退时保存本地
                ShowCapturedPhoto(photo, saveLocal: _type == "2");

                string subject = "";
                if (_type == "1")
                {
                    // The subject code comes from the Tag of the selected item; it is empty if
                    // nothing is selected.
                    var sel = ComboSubject.SelectedItem as System.Windows.Controls.ComboBoxItem;
                    subject = sel?.Tag?.ToString() ?? "";
                }

                // If this throws, the camera stays open and the button is reset so the user can
                // retry.
                var data = await SimulatorService.SimSignAsync(_sim, _type, photo, subject, _userId);
                // The camera is released only after the server accepts the sign, before the
                // callback runs.
                _camera.Dispose();

                if (_type == "1")
                {
                    string classid = data?.Value<string>("classid") ?? "";
                    // Elapsed time starts at 0 because training starts now; classid is empty if
                    // the response lacks it.
                    var timingData = new JObject
                    {
                        ["studentName"] = _studentName,
                        ["subject"] = subject,
                        ["classid"] = classid,
                        ["elapsedSeconds"] = 0,
                        ["photo"] = photo,
                        ["userId"] = _userId
                    };
                    _onArrive?.Invoke(timingData);
                }
                else
                {
                    // 签退：通知调用方，之后换回终端 token
                    _onArrive?.Invoke(null);
                    // Only the sign-out path switches back; after sign-in the student token stays
                    // active.
                    SessionService.RestoreLicenseToken();
                }

                Close();
            }
            catch (ApiException ex)
            {
                // The server's message is shown and spoken as is.
                TxtStatus.Text = ex.Message;
                Speak(ex.Message);
                ResetBtn();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "处理失败：" + ex.Message;
                Speak("处理失败，请重试");
                ResetBtn();
            }
        }

        private void Speak(string text)
        {
            try
            {
                // A new synthesizer is made for each call, and Speak blocks until the text is
                // spoken. Errors, such as having no voice installed, are ignored.
                using (var sp = new SpeechSynthesizer())
                {
                    sp.Rate = 2;
                    sp.Volume = 100;
                    sp.Speak(text);
                }
            }
            catch { }
        }

        private void ResetBtn()
        {
            BtnProceed.IsEnabled = true;
            BtnProceed.Content = _type == "1" ? "开始签到" : "结束训练";
        }

        /// <summary>把抓拍照片显示在画面上（替换摄像头预览），必要时保存本地备查。</summary>
        private void ShowCapturedPhoto(string base64, bool saveLocal)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                // The flag is set after the base64 decodes but before the bitmap is built, so the
                // preview freezes even if the image fails to load.
                _showCaptured = true;
                using (var ms = new MemoryStream(bytes))
                using (var bmp = new Bitmap(ms))
                {
                    var bs = TimingWindow.ToBitmapSource(bmp);
                    if (bs != null) ImgCam.Source = bs;
                }
                if (saveLocal)
                {
                    // Photos go into a folder per day (yyyyMMdd), with files named
                    // yyyyMMdd_HHmmss.jpg; two captures in the same second share one name.
                    string dir = Path.Combine(LocalStore.PhotoDir, DateTime.Now.ToString("yyyyMMdd"));
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg"), bytes);
                }
            }
            catch { }
        }

        internal static BitmapSource BitmapSourceFromBitmap(Bitmap bmp)
        {
            // GetHbitmap creates a GDI handle that the caller must free; the finally block
            // releases it even if conversion throws. Freeze makes the result immutable and usable
            // from any thread.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                src.Freeze();
                return src;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Releases the GDI bitmap handle created by GetHbitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
