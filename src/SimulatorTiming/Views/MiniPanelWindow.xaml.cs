/*
 * Shows a small floating panel that reads the static TrainSession every second through a
 * DispatcherTimer, switching between timing details and idle text. Refresh queues an immediate
 * sync when the panel is visible. A mouse press starts DragMove, and on release, a press with no
 * drag or a drag under 6 pixels counts as a click that restores the main window. Cleanup stops the
 * timer.
 */
using SimulatorTiming.Services;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SimulatorTiming.Views
{
    /// <summary>
    /// 右侧悬浮计时面板：训练时显示计时信息，
    /// 未训练时显示空闲提示；点击恢复主窗口。
    /// </summary>
    public partial class MiniPanelWindow : Window
    {
        /// <summary>
        /// Ticks on the UI thread from construction until Cleanup, including while the panel is
        /// hidden.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private Point _dragStart;
        private bool _dragged;

        public MiniPanelWindow()
        {
            InitializeComponent();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) => SyncState();
            _timer.Start();
            SyncState();
        }

        public void DockRight()
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Right - Width - 12;
            // ActualHeight is 0 before layout, so an early call places the panel lower than
            // centred. With a work area 1040 high and a panel 200 high, Top is 420. The clamp
            // keeps the panel at least 12 pixels below the work area's top.
            Top = wa.Top + (wa.Height - ActualHeight) / 2; // 垂直居中
            if (Top < wa.Top + 12) Top = wa.Top + 12;
        }


        private void SyncState()
        {
            bool running = TrainSession.IsTraining;
            string subject = TrainSession.Subject;

            TimingInfo.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            IdleText.Visibility = running ? Visibility.Collapsed : Visibility.Visible;

            if (running)
            {
                SubjectText.Text = string.IsNullOrEmpty(subject) ? "训练中" : ("科目" + subject);
                StudentText.Text = TrainSession.StudentName;
                ElapsedText.Text = TrainSession.FormatElapsed();
                // Negative remaining time shows as zero; 95 seconds displays as 01:35.
                int remain = Math.Max(0, TrainSession.NextPhotoRemain);
                NextPhotoText.Text = TimeSpan.FromSeconds(remain).ToString(@"mm\:ss");
            }
        }

        /// <summary>面板可见时刷新显示。</summary>
        public void Refresh()
        {
            if (!IsVisible) return;
            Dispatcher.BeginInvoke(new Action(SyncState));
        }

        // —— 拖动 / 单击区分 ——
        // DragMove 可能抛异常，用 try 包起来。
        private void Panel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1 && e.ButtonState == MouseButtonState.Pressed)
            {
                // Screen coordinates are used because the window itself moves during the drag.
                _dragStart = PointToScreen(e.GetPosition(this)); // 屏幕坐标：拖动时窗口随鼠标移动
                _dragged = false;
                // DragMove returns when the button is released, so _dragged becomes true after any
                // successful call, moved or not; the distance test on button-up separates clicks
                // from real drags.
                try { this.DragMove(); _dragged = true; }
                catch { }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var pos = PointToScreen(e.GetPosition(this));
            // 没拖动 → 当做单击
            if (!_dragged) { OpenTarget(); }
            else
            {
                // 拖动距离很小也视为单击
                if (Math.Abs(pos.X - _dragStart.X) < 6 && Math.Abs(pos.Y - _dragStart.Y) < 6) OpenTarget();
            }
            // Cleared so the next press starts undecided.
            _dragged = false;
        }

        private void OpenTarget()
        {
            App.RestoreFromTray(true);
        }

        private void Hide_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // 避免冒泡到外层 Border 的拖动处理
            Hide();
        }

        private void MenuOpen_Click(object sender, RoutedEventArgs e)
        {
            App.RestoreFromTray(true);
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            App.ExitApplication();
        }

        public void Cleanup()
        {
            _timer?.Stop();
        }
    }
}
