/*
 * Talks to the license endpoints and keeps the cached LicenseInfo in step with the server.
 * ActivateAsync registers a code with this machine's code, and CheckOnlineAsync refreshes an
 * existing license. Both persist through LocalStore.SaveLicense, which also hands the token to
 * ApiClient. The two flag getters read the saved file on every call and report false when no
 * license is saved.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SimulatorTiming.Services
{
    public static class LicenseService
    {
        /// <summary>激活：激活码 + 机器码 → 服务端下发授权 token，缓存到本机。</summary>
        public static async Task<LicenseInfo> ActivateAsync(string code)
        {
            // Server and network errors are not caught here; they reach the caller as
            // ApiException.
            var machineCode = MachineCodeService.GetMachineCode();
            var data = await ApiClient.PostAsync("/license/activate",
                new { code, machineCode, machineInfo = MachineCodeService.GetMachineInfo() });

            // The code is sent as typed but stored trimmed and upper-cased. A missing expireTime
            // defaults to one year from now, and a flag counts as on only when the server sends 1.
            var info = new LicenseInfo
            {
                Code = code.Trim().ToUpper(),
                MachineCode = machineCode,
                Token = data["token"]?.ToString(),
                ExpireTime = data["expireTime"] == null
                    ? DateTime.Now.AddYears(1)
                    : DateTimeOffset.FromUnixTimeMilliseconds((long)data["expireTime"]).LocalDateTime,
                IsFreeVip = data["freeVip"]?.ToObject<int>() == 1,
                TimingEnabled = data["timingEnabled"]?.ToObject<int>() == 1
            };
            LocalStore.SaveLicense(info);
            ApiClient.Token = info.Token;
            return info;
        }

        /// <summary>在线校验授权：成功则刷新 token 与到期时间。</summary>
        public static async Task<CheckResult> CheckOnlineAsync(LicenseInfo license)
        {
            try
            {
                var data = await ApiClient.PostAsync("/license/check",
                    new { code = license.Code, machineCode = license.MachineCode });
                license.Token = data["token"]?.ToString();
                if (data["expireTime"] != null)
                    license.ExpireTime = DateTimeOffset.FromUnixTimeMilliseconds((long)data["expireTime"]).LocalDateTime;
                license.IsFreeVip = data["freeVip"]?.ToObject<int>() == 1;
                license.TimingEnabled = data["timingEnabled"]?.ToObject<int>() == 1;
                LocalStore.SaveLicense(license);
                return new CheckResult { Passed = true };
            }
            catch (ApiException e)
            {
                // 网络异常：授权未到期时允许本地离线运行
                if (e.Code == -1)
                {
                    // Code -1 also covers unparseable replies and replies with no code, so those
                    // fall back to this offline rule too. The stored ExpireTime, in local time,
                    // must still be in the future.
                    return license.ExpireTime > DateTime.Now
                        ? new CheckResult { Passed = true, Offline = true }
                        : new CheckResult { Passed = false, Message = "授权已到期，请联网校验或重新激活" };
                }
                // Any other server code rejects the license with the server's own message.
                return new CheckResult { Passed = false, Message = e.Message };
            }
        }

        /// <summary>是否免费 VIP：免费 VIP 用户不扣培训学员的每日免费流量。</summary>
        public static bool IsFreeVip() => LocalStore.LoadLicense()?.IsFreeVip ?? false;

        /// <summary>计时功能是否已授权：未授权时训练全程不计时，且不考虑考核成绩。</summary>
        public static bool TimingEnabled() => LocalStore.LoadLicense()?.TimingEnabled ?? false;

        public class CheckResult
        {
            public bool Passed { get; set; }
            public bool Offline { get; set; }
            public string Message { get; set; }
        }
    }
}
