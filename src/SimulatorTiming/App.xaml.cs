/*
 * Allows only one running process through a named mutex, logs unhandled exceptions to daily files,
 * and routes startup through licence, device and training checks to the right window. A saved
 * licence must match this machine's code and be unexpired; it is then checked online before
 * SelfCheckHost decides between registration, timing and the main window. Every screen change goes
 * through SetWorkWindow, which keeps one current work window in CurrentWorkWindow and hides the
 * previous one. Tray mode is tracked by _isMinimizedToTray together with the lazily created mini
 * panel. OnExit ends the training session, cleans up the panel and tray, and releases the mutex
 * only if this process owns it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using SimulatorTiming.Services;
using SimulatorTiming.Views;

namespace SimulatorTiming
{
public partial class App:System.Windows.Application
{
// 严格单实例:任何时候只允许运行一个进程
    private static System.Threading.Mutex _mutex;
    /// <summary>
    /// True only when this process created the named mutex; OnExit calls ReleaseMutex only then,
    /// because releasing a mutex the thread does not own throws.
    /// </summary>
    private static bool _ownsMutex;
    private static SimulatorTiming.Services.TrayService _tray;
    private static SimulatorTiming.Views.MiniPanelWindow _panel;
    /// <summary>
    /// Used as a 0/1 flag: MinimizeToTray sets it to 1, and SetWorkWindow and RestoreFromTray reset
    /// it to 0.
    /// </summary>
    private static int _isMinimizedToTray;
    // 当前工作窗口
    public static System.Windows.Window CurrentWorkWindow;
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Installed before anything else, so failures during the rest of startup are also logged.
        this.InstallCrashHandlers();
        base.OnStartup(e);
        bool createdNew = false;
        // initiallyOwned is true, so the first process owns the mutex at once and a second launch
        // gets createdNew == false.
        _mutex = new System.Threading.Mutex(true, "SimulatorTiming_{B7E2A1C4-9F3D-4E5A-8C6B-9A8B7C6D5E4F}_Mutex", out createdNew);
        _ownsMutex = createdNew;
        if ( createdNew == false )
        {
            System.Windows.MessageBox.Show("软件已在运行中", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            // Shutdown still runs OnExit, where _ownsMutex being false skips ReleaseMutex and only
            // disposes the handle.
            this.Shutdown();
        }
        else
        {
            // 先接管退出管理（托盘 / 右下角面板）
            this.InitTray();
            SimulatorTiming.Services.LicenseInfo license = SimulatorTiming.Services.LocalStore.LoadLicense();
            string machineCode = SimulatorTiming.Services.MachineCodeService.GetMachineCode();
            // A missing licence, or one saved with a different machine code, goes to activation
            // with no message.
            if ( license != null && license.MachineCode == machineCode )
            {
                // The token is applied before the expiry test, so it is set even when the licence
                // has expired.
                SimulatorTiming.Services.ApiClient.Token = license.Token;
                if ( license.ExpireTime > System.DateTime.Now )
                {
                    // Not awaited, so OnStartup returns while the online check runs; the method
                    // catches its own failures and opens the activation window.
                    this.BootstrapAfterLicenseAsync(license);
                }
                else
                {
                    App.ShowActivate(machineCode, "授权已到期，请重新激活或联系客服续期");
                }
            }
            else
            {
                App.ShowActivate(machineCode, null);
            }
        }
    }

    // 全局异常捕获
    // 1) 未捕获的 UI 异常：避免弹窗后整个进程静默退出（多数"没任何异常就关了"）
    // 2) 非主线程/后台线程异常
    // 3) await 的 Task 异常未观察
    // 所有异常写入安装目录 logs/crash-yyyyMMdd.log，便于用户回传定位
    private void InstallCrashHandlers()
    {
        // Setting Handled keeps the dispatcher running after logging, and the message box is
        // inside try so a failure to show it cannot raise a second exception.
        this.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash("DispatcherUnhandled", e.Exception);
            try
            {
                System.Windows.MessageBox.Show("发生异常：" + e.Exception.Message + "\n详情已保存至安装目录 logs 文件夹", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
            catch{
            }
            e.Handled = true;
        };
        System.AppDomain.CurrentDomain.UnhandledException += delegate(object s, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not guaranteed to be an Exception; if the cast yields null,
            // LogCrash writes nothing.
            LogCrash("AppDomainUnhandled", e.ExceptionObject as System.Exception);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += delegate(object s, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogCrash("TaskUnobserved", e.Exception);
            e.SetObserved();
        };
    }

    private static void LogCrash(string category, System.Exception ex)
    {
        // A null exception has nothing to log.
        if ( ex == null )
        {
            return;
        }
        // Every failure while writing is swallowed so that a logging error inside a crash handler
        // cannot throw again.
        try
        {
            string dir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logs");
            System.IO.Directory.CreateDirectory(dir);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + category);
            sb.AppendLine(ex.ToString());
            sb.AppendLine();
            // The file name comes from the current date, so each day's crashes are appended to one
            // crash-yyyyMMdd.log in the logs folder.
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash-" + System.DateTime.Now.ToString("yyyyMMdd") + ".log"), sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch{
        }
    }

    private void InitTray()
    {
        _tray = new SimulatorTiming.Services.TrayService();
        // Opening from the tray always hides the mini panel as well.
        _tray.OpenMainRequested += delegate
        {
            App.RestoreFromTray(true);
        };
        _tray.ExitRequested += this.ExitApp;
        _tray.Init();
    }

    private async System.Threading.Tasks.Task BootstrapAfterLicenseAsync(SimulatorTiming.Services.LicenseInfo license)
    {
        try
        {
            // A failed check shows activation with the server's message, and any exception shows a
            // generic one; only a passing check reaches the self-check.
            SimulatorTiming.Services.LicenseService.CheckResult check = await SimulatorTiming.Services.LicenseService.CheckOnlineAsync(license);
            if ( !check.Passed )
            {
                App.ShowActivate(license.MachineCode, check.Message);
                return;
            }
            SimulatorTiming.Services.ApiClient.Token = license.Token;
        }
        catch{
            App.ShowActivate(license.MachineCode, "授权校验失败，请重新激活");
            return;
        }
        App.DispatchToSelfCheck();
    }

    public static void DispatchToSelfCheck()
    {
        // SelfCheckHost is a Window that is never shown; it exists only to run the async Run
        // method.
        new App.SelfCheckHost().Run();
    }

    private class SelfCheckHost:System.Windows.Window
    {
        public async void Run()
        {
            try
            {
                SimulatorTiming.Services.SimulatorRegInfo reg = SimulatorTiming.Services.LocalStore.LoadReg();
                // Without a saved SIM number, registration comes before anything else.
                if ( reg == null || string.IsNullOrEmpty(reg.Sim) )
                {
                    App.ShowRegister();
                }
                else
                {
                    Newtonsoft.Json.Linq.JToken status = await SimulatorTiming.Services.SimulatorService.TrainStatusAsync(reg.Sim);
                    // The null-conditional chain makes a null status or a missing "training" field
                    // compare as null == true, which is false, so the main window opens.
                    if ( status?["training"]?.ToObject<bool>() == true )
                    {
                        App.OpenTiming(reg, status);
                    }
                    else
                    {
                        App.ShowMain();
                    }
                }
            }
            catch(System.Exception ex) {
                // Any failure while loading the registration or querying status still ends on the
                // main window after the message.
                System.Windows.MessageBox.Show("设备自检失败：" + ex.Message, "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                App.ShowMain();
            }
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        try
        {
            // Cleanup failures are swallowed so the mutex release and base.OnExit below still run.
            SimulatorTiming.Services.TrainSession.End();
            _panel?.Cleanup();
            _tray?.Dispose();
        }
        catch{
        }
        if ( _ownsMutex )
        {
            _mutex?.ReleaseMutex();
        }
        _mutex?.Dispose();
        base.OnExit(e);
    }

    public static void ShowActivate(string machineCode, string message)
    {
        App.SetWorkWindow(new SimulatorTiming.Views.ActivateWindow(machineCode, message));
    }

    public static void ShowRegister()
    {
        // If no work window is loaded yet, as on the startup self-check path, RestoreFromTray
        // first opens a MainWindow, which SetWorkWindow then hides in favour of the register
        // window.
        App.RestoreFromTray(false);
        App.SetWorkWindow(new SimulatorTiming.Views.DeviceRegisterWindow());
    }

    public static void ShowMain()
    {
        App.SetWorkWindow(new SimulatorTiming.Views.MainWindow());
    }

    public static void OpenTiming(SimulatorTiming.Services.SimulatorRegInfo reg, Newtonsoft.Json.Linq.JToken data)
    {
        App.SetWorkWindow(new SimulatorTiming.Views.TimingWindow(reg, data));
    }

    private static void SetWorkWindow(System.Windows.Window win)
    {
        System.Windows.Window prev = App.CurrentWorkWindow;
        // The previous window is only hidden, not closed, and only when it is loaded and is not
        // the window being shown.
        if ( prev != null && prev != win && prev.IsLoaded )
        {
            prev.Hide();
        }
        App.CurrentWorkWindow = win;
        System.Windows.Application.Current.MainWindow = win;
        win.Show();
        // Showing a work window while in tray mode leaves tray mode and hides the panel.
        if ( App._isMinimizedToTray == 1 )
        {
            App._isMinimizedToTray = 0;
            App._panel?.Hide();
        }
    }

    public static void MinimizeToTray()
    {
        App._isMinimizedToTray = 1;
        if ( App._panel == null )
        {
            App._panel = new SimulatorTiming.Views.MiniPanelWindow();
            // Clearing the field on Closed makes the next minimize build a new panel; Hide keeps
            // the same instance for reuse.
            App._panel.Closed += delegate
            {
                App._panel = null;
            };
        }
        App._panel.Show();
        App._panel.DockRight();
        App._panel.Activate();
    }

    public static void RestoreFromTray(bool hidePanel = true)
    {
        App._isMinimizedToTray = 0;
        if ( hidePanel )
        {
            App._panel?.Hide();
        }
        System.Windows.Window win = App.CurrentWorkWindow;
        // A closed or never-loaded current window is replaced by a new main window.
        if ( win == null || !win.IsLoaded )
        {
            App.ShowMain();
        }
        else
        {
            if ( !win.IsVisible )
            {
                win.Show();
            }
            if ( win.WindowState == System.Windows.WindowState.Minimized )
            {
                win.WindowState = System.Windows.WindowState.Normal;
            }
            win.Activate();
            // Switching Topmost on and then off brings the window to the front without leaving it
            // always on top.
            win.Topmost = true;
            win.Topmost = false;
        }
    }

    public static void RefreshStatus()
    {
        App._tray?.UpdateStatus();
        // The tray status is always updated; the panel is refreshed only while it is visible.
        if ( App._panel != null && App._panel.IsVisible )
        {
            App._panel.Refresh();
        }
    }

    private void ExitApp()
    {
        App.ExitApplication();
    }

    public static void ExitApplication()
    {
        System.Windows.Application.Current.Shutdown();
    }
}
}
