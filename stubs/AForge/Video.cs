// 替身：AForge 摄像头库（AForge.Video）的最小实现，只含 CameraService 用到的成员。
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }

        public Bitmap Frame { get; }
    }
}
