// 替身：AForge 摄像头库（AForge.Video.DirectShow）的最小实现。
// 摄像头即环境变量 CAMERA_STANDIN_DIR 所指文件夹中的图片，一个文件一路，以文件名命名；未设置时没有摄像头。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public string Name { get; set; }
        public string MonikerString { get; set; }
    }

    public class FilterInfoCollection : IEnumerable
    {
        private readonly List<FilterInfo> _items = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
            var dir = Environment.GetEnvironmentVariable("CAMERA_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir).OrderBy(f => f))
                _items.Add(new FilterInfo { Name = Path.GetFileNameWithoutExtension(file), MonikerString = file });
        }

        public int Count => _items.Count;

        public FilterInfo this[int index] => _items[index];

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; set; }
    }

    public class VideoCaptureDevice
    {
        private readonly string _file;
        private Thread _thread;
        private volatile bool _stop;

        public event NewFrameEventHandler NewFrame;

        public VideoCaptureDevice(string moniker)
        {
            _file = moniker;
            // The stub opens the moniker as an image file, so a path that is not an image throws
            // here; AForge's constructor only stores the moniker.
            using (var img = Image.FromFile(moniker))
                VideoCapabilities = new[] { new VideoCapabilities { FrameSize = img.Size } };
        }

        public VideoCapabilities[] VideoCapabilities { get; }

        /// <summary>
        /// The stub ignores this setting and always sends the full image; in AForge it selects the
        /// capture resolution.
        /// </summary>
        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            if (IsRunning) return;
            _stop = false;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        // 约每秒 10 帧，从本线程送出图片画面，直到停止。
        private void Run()
        {
            using (var frame = new Bitmap(_file))
            {
                while (!_stop)
                {
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                    Thread.Sleep(100);
                }
            }
        }

        public void SignalToStop() => _stop = true;

        public void WaitForStop()
        {
            _stop = true;
            _thread?.Join();
        }
    }
}
