/*
 * Registers this simulator with the server by SIM number, saves the returned terminal and school
 * details locally, and shows them in a result card. Confirming moves to the main window.
 * Unregistering tries to unregister on the server and then always clears the local registration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimulatorTiming.Views
{
public partial class DeviceRegisterWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    public DeviceRegisterWindow()
    {
        this.InitializeComponent();
        this.TxtLog.Text = "提示：将SIM卡号输入后点击「注册」，系统将查询终端信息并完成绑定。";
    }

    private void TxtSim_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        string sim = this.TxtSim.Text.Trim();
        // The register button needs at least six characters after trimming.
        this.BtnRegister.IsEnabled = sim.Length >= 6;
    }

    private async void BtnRegister_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string sim = this.TxtSim.Text.Trim();
        this.TxtMessage.Text = "";
        this.BtnRegister.IsEnabled = false;
        try
        {
            // Each field below is read by name from the returned JSON; a missing field gives null
            // for both the string and long? values.
            Newtonsoft.Json.Linq.JToken data = await SimulatorTiming.Services.SimulatorService.RegisterAsync(sim);

            // 保存本地设备信息
            SimulatorTiming.Services.SimulatorRegInfo info = new SimulatorTiming.Services.SimulatorRegInfo
            {
                Sim = sim,
                TdiId = (data.Value<long?>("tdiId")),
                Devnum = data.Value<string>("tdiDevnum"),
                Model = data.Value<string>("tdiModel"),
                Imei = data.Value<string>("tdiImei"),
                SchoolId = data.Value<long?>("schoolId"),
                SchoolName = data.Value<string>("schoolName"),
                AreaCode = data.Value<string>("areaCode"),
                RegTime = DateTime.Now
            };
            // The registration is saved before the result card is updated, so it persists even if
            // showing the details fails.
            SimulatorTiming.Services.LocalStore.SaveReg(info);

            this.TxtDevnum.Text = "终端编号：" + info.Devnum;
            this.TxtModel.Text = "终端型号：" + info.Model;
            this.TxtSchool.Text = "所属驾校：" + info.SchoolName;
            this.TxtImei.Text = "IMEI：" + info.Imei;
            this.ResultCard.Visibility = System.Windows.Visibility.Visible;
            this.TxtMessage.Text = "";
            this.TxtLog.Text = "注册成功！";
        }
        catch (SimulatorTiming.Services.ApiException ex)
        {
            // Server-side errors show only their message; other exceptions are prefixed with
            // "注册异常".
            this.TxtMessage.Text = ex.Message;
        }
        catch (System.Exception ex)
        {
            this.TxtMessage.Text = "注册异常：" + ex.Message;
        }
        finally
        {
            // The button is re-enabled after both success and failure, so registering again
            // overwrites the saved info.
            this.BtnRegister.IsEnabled = true;
        }
    }

    private void BtnConfirm_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        App.ShowMain();
    }

    private async void BtnUnregister_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // 尝试调用服务器注销（失败也清本地）
        SimulatorTiming.Services.SimulatorRegInfo reg = SimulatorTiming.Services.LocalStore.LoadReg();
        // With no saved registration there is nothing to send to the server, and only the local
        // state is cleared.
        if (reg != null)
        {
            try
            {
                await SimulatorTiming.Services.SimulatorService.UnregisterAsync(reg.Sim);
            }
            catch
            {
                // 忽略
            }
        }
        // The local registration is cleared whether or not the server call succeeded.
        SimulatorTiming.Services.LocalStore.ClearReg();
        this.ResultCard.Visibility = System.Windows.Visibility.Collapsed;
        this.TxtLog.Text = "已注销，可重新输入SIM卡号绑定。";
    }
}
}
