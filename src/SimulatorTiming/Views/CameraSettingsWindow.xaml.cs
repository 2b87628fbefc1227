/*
 * Lists the USB cameras, starts a live preview of the selected one and saves that choice as the
 * camera index in local settings. Frames from CameraService are converted and shown on the
 * window's dispatcher, and the camera is disposed when the window closes.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using AForge.Video;
using AForge.Video.DirectShow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimulatorTiming.Views
{
public partial class CameraSettingsWindow:System.Windows.Window,System.Windows.Markup.IComponentConnector
{
    private readonly SimulatorTiming.Services.CameraService _camera = new SimulatorTiming.Services.CameraService();
    private readonly int _initIndex;
    public CameraSettingsWindow(int initialIndex)
    {
        this.InitializeComponent();
        _initIndex=initialIndex;
        // With no devices, the combo box and OK button are disabled and neither the frame handler
        // nor the dispose-on-close hook is attached.
        string[] devices=SimulatorTiming.Services.CameraService.ListDevices();
        if(devices.Length==0)
        {
            this.TxtCamStatus.Text="未检测到 USB 摄像头，请检查连接。";
            this.ComboCam.IsEnabled=false;
            this.BtnOk.IsEnabled=false;
            return;
        }
        foreach(string name in devices)
        {
            this.ComboCam.Items.Add(name);
        }
        // An out-of-range initial index falls back to the first device; for example, 5 with two
        // devices selects 0.
        int sel=this._initIndex>=0&&this._initIndex<devices.Length?this._initIndex:0;
        this.ComboCam.SelectedIndex=sel;
        this._camera.FrameReady+=delegate(System.Drawing.Bitmap bmp)
        {
            // BeginInvoke queues the conversion and assignment on the window's dispatcher, because
            // ImgPreview belongs to the UI thread.
            base.Dispatcher.BeginInvoke(new System.Action(delegate
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapSource src=SimulatorTiming.Views.TimingWindow.ToBitmapSource(bmp);
                    if(src!=null)
                    {
                        this.ImgPreview.Source=src;
                    }
                }
                catch{}
            }));
        };
        base.Closed+=delegate
        {
            this._camera.Dispose();
        };
    }

    // 切换摄像头索引后即时显示该路摄像头实时画面 + 保存选择
    private void ComboCam_SelectionChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e)
    {
        int idx=this.ComboCam.SelectedIndex;
        if(idx<0) return;
        // The index is shown 1-based, so index 0 appears as "第 1 路".
        this.TxtCamStatus.Text="正在打开第 "+(idx+1)+" 路摄像头："+this.ComboCam.Text;
        bool ok=false;
        // An exception from Start is treated the same as a false result.
        try{ ok=this._camera.Start(idx); }catch{}
        // 保存设置
        SimulatorTiming.Services.AppSettings s=SimulatorTiming.Services.LocalStore.LoadSettings();
        s.CameraIndex=idx;
        SimulatorTiming.Services.LocalStore.SaveSettings(s);
        if(ok)
        {
            this.TxtCamStatus.Text="当前：第 "+(idx+1)+" 路摄像头（"+this.ComboCam.Text+"），画面应实时显示。";
        }
        else
        {
            this.TxtCamStatus.Text="该路摄像头打开失败，请检查是否被占用或连接后重试。";
        }
    }

    private void BtnOk_Click(object sender,System.Windows.RoutedEventArgs e)
    {
        base.Close();
    }
}
}
