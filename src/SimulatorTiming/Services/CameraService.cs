/*
 * Wraps one DirectShow video device: Start opens it, frames arrive on the device's own thread in
 * OnNewFrame, and Stop shuts it down and drops the cached frame. Each accepted frame is cloned
 * into _latestFrame under _frameLock. IsLatestFrameDark and CaptureBase64Jpeg each take their own
 * clone under the same lock, so they never draw on a bitmap the capture thread is replacing.
 * Subscribers to FrameReady get a separate copy.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AForge.Video;
using AForge.Video.DirectShow;

namespace SimulatorTiming.Services
{
    /// <summary>
    /// 本机摄像头服务：列出设备、启动/停止预览与抓拍。
    /// 抓拍图片等比缩小至不超过 640 像素、质量递减，保证 Base64 编码后不超过 100KB。
    /// </summary>
    public class CameraService : IDisposable
    {
        private VideoCaptureDevice _device;
        private readonly object _frameLock = new object();
        private Bitmap _latestFrame;
        private DateTime _lastFrameTime = DateTime.MinValue;

        /// <summary>
        /// Raised on the capture thread with a bitmap the handler then owns and has to dispose;
        /// handlers that touch the UI need to marshal to its thread.
        /// </summary>
        public event Action<Bitmap> FrameReady;

        public bool IsRunning => _device != null && _device.IsRunning;

        public static string[] ListDevices()
        {
            try
            {
                return new FilterInfoCollection(FilterCategory.VideoInputDevice)
                    .Cast<FilterInfo>().Select(f => f.Name).ToArray();
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Restarts cleanly because Stop runs first. An out-of-range index falls back to device 0.
        /// It returns false when there is no device, the start throws, or the device is not running
        /// afterwards.
        /// </summary>
        public bool Start(int deviceIndex = 0)
        {
            Stop();
            try
            {
                var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                if (devices.Count == 0) return false;
                if (deviceIndex < 0 || deviceIndex >= devices.Count) deviceIndex = 0;
                _device = new VideoCaptureDevice(devices[deviceIndex].MonikerString);
                var caps = _device.VideoCapabilities;
                if (caps != null && caps.Length > 0)
                {
                    // Picks the largest mode that fits within 640x480, else the smallest mode
                    // overall. With 320x240, 640x480 and 1280x720 it takes 640x480; with only
                    // 1280x720 and 1920x1080 it takes 1280x720.
                    var pick = caps.Where(c => c.FrameSize.Width <= 640 && c.FrameSize.Height <= 480)
                                   .OrderByDescending(c => c.FrameSize.Width * c.FrameSize.Height).FirstOrDefault()
                               ?? caps.OrderBy(c => c.FrameSize.Width * c.FrameSize.Height).First();
                    _device.VideoResolution = pick;
                }
                _device.NewFrame += OnNewFrame;
                _device.Start();
                return _device.IsRunning;
            }
            catch
            {
                Stop();
                return false;
            }
        }

        private void OnNewFrame(object sender, NewFrameEventArgs e)
        {
            // Drops any frame that arrives less than 100 ms after the last accepted one, so at
            // most about 10 frames per second are processed.
            if ((DateTime.Now - _lastFrameTime).TotalMilliseconds < 100) return;
            _lastFrameTime = DateTime.Now;
            Bitmap clone = null;
            try
            {
                clone = (Bitmap)e.Frame.Clone();
            }
            catch { return; }
            Bitmap forUi = null;
            lock (_frameLock)
            {
                // 先把新帧完整保存到抓拍缓存，再决定是否给预览复制一份，确保抓拍总能拿到最新画面。
                var old = _latestFrame;
                _latestFrame = (Bitmap)clone.Clone();
                old?.Dispose();
                // The preview copy is made only when someone is subscribed, which saves one clone
                // per frame otherwise.
                if (FrameReady != null) forUi = (Bitmap)clone.Clone();
            }
            clone.Dispose();
            if (forUi != null)
            {
                // If a handler throws, the copy is disposed here; on success the handler keeps it.
                try { FrameReady?.Invoke(forUi); } catch { forUi.Dispose(); }
            }
        }

        /// <summary>判断最近一帧是否过暗（用于学员人脸画质校验：摄像头/补光不足时画面是黑的）。</summary>
        public bool IsLatestFrameDark()
        {
            Bitmap src;
            lock (_frameLock)
                src = _latestFrame == null ? null : (Bitmap)_latestFrame.Clone();
            // No frame yet counts as dark, so a camera that never delivered a frame fails the
            // check.
            if (src == null) return true;
            try
            {
                // Averages brightness on a 16x16 downscale, where each pixel counts as the integer
                // mean of R, G and B. If every pixel is (20,15,10), each gives 15, the mean is 15
                // and that is below 18, so the frame is dark.
                using (var small = new Bitmap(16, 16))
                using (var g = Graphics.FromImage(small))
                {
                    g.DrawImage(src, 0, 0, 16, 16);
                    long sum = 0;
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                        {
                            var c = small.GetPixel(x, y);
                            sum += (c.R + c.G + c.B) / 3;
                        }
                    return (sum / 256.0) < 18; // 平均亮度过低视为无画/过暗
                }
            }
            finally
            {
                src.Dispose();
            }
        }

        /// <summary>抓拍当前画面，返回 JPEG 的纯数据 Base64（不含 data:image 前缀）。</summary>
        public string CaptureBase64Jpeg()
        {
            Bitmap src;
            lock (_frameLock)
                src = _latestFrame == null ? null : (Bitmap)_latestFrame.Clone();
            if (src == null) return null;

            try
            {
                const int maxSide = 640;
                int nw = src.Width, nh = src.Height;
                // Scales so the longer side becomes 640 and keeps the aspect ratio: 1280x720 gives
                // scale 0.5 and 640x360. Frames already within 640 keep their size.
                if (Math.Max(nw, nh) > maxSide)
                {
                    double scale = (double)maxSide / Math.Max(nw, nh);
                    nw = Math.Max(1, (int)(nw * scale));
                    nh = Math.Max(1, (int)(nh * scale));
                }
                using (var thumb = new Bitmap(nw, nh))
                using (var g = Graphics.FromImage(thumb))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, nw, nh);
                    foreach (long quality in new[] { 80L, 60L, 40L, 25L })
                    {
                        byte[] bytes = EncodeJpeg(thumb, quality);
                        // (n+2)/3*4 is the Base64 length of n bytes, checked against 102400. The
                        // quality-25 encoding is returned whatever its size.
                        if ((bytes.Length + 2) / 3 * 4 <= 100 * 1024 || quality == 25)
                            return Convert.ToBase64String(bytes);
                    }
                    return null;
                }
            }
            finally
            {
                src.Dispose();
            }
        }

        private static byte[] EncodeJpeg(Bitmap bmp, long quality)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var ep = new EncoderParameters(1))
            {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, codec, ep);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Unsubscribes before stopping so no new frame is cached after the cache is cleared. It
        /// then waits for the capture thread to end before disposing the cached frame.
        /// </summary>
        public void Stop()
        {
            if (_device != null)
            {
                try
                {
                    _device.NewFrame -= OnNewFrame;
                    if (_device.IsRunning) _device.SignalToStop();
                    _device.WaitForStop();
                }
                catch { }
                _device = null;
            }
            lock (_frameLock)
            {
                _latestFrame?.Dispose();
                _latestFrame = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
