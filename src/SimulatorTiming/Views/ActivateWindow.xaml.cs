/*
 * Shows the machine code and any reason for activation, enables the activate button once the
 * trimmed code has at least six characters, and moves to device registration when activation
 * succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace SimulatorTiming.Views
{
public partial class ActivateWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    private readonly string _machineCode;
    public ActivateWindow(string machineCode, string message)
    {
        this.InitializeComponent();
        // A null machine code is looked up again here.
        this._machineCode = (machineCode ?? SimulatorTiming.Services.MachineCodeService.GetMachineCode());
        this.TxtMachine.Text = this._machineCode;
        this.TxtMessage.Text = (message ?? "");
        this.TxtLog.Text = "请在下方输入客服提供的激活码进行激活。\n激活后将自动进入模拟器注册页面。";
    }

    private void TxtCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        string code = this.TxtCode.Text.Trim();
        // For example, "  ab12c " trims to five characters, so the button stays disabled.
        this.BtnActivate.IsEnabled = ( code.Length >= 6 );
    }

    private async void BtnActivate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.TxtLog.Text = "正在激活，请稍候...";
        this.BtnActivate.IsEnabled = false;
        try
        {
            // The untrimmed text is sent, although the length check above trims it.
            await SimulatorTiming.Services.LicenseService.ActivateAsync(this.TxtCode.Text);
            this.TxtLog.Text = "激活成功，正在进入模拟器注册...";
            App.ShowRegister();
            return;
        }
        catch(SimulatorTiming.Services.ApiException ex) {
            this.TxtMessage.Text = ex.Message;
            this.TxtLog.Text = "激活失败：" + ex.Message;
        }
        catch(System.Exception ex) {
            this.TxtMessage.Text = "激活异常";
            this.TxtLog.Text = "激活异常：" + ex.Message;
            // The finally block still re-enables the button on every path, including after a
            // successful switch to registration.
            return;
        }
        finally
        {
            this.BtnActivate.IsEnabled = true;
        }
    }
}
}
