/*
 * Thin wrappers over the simulator and scan-login endpoints. Each sends its request through
 * ApiClient and returns the data of the reply, or throws ApiException on failure.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SimulatorTiming.Services
{
    public static class SimulatorService
    {
        public static async Task<Newtonsoft.Json.Linq.JToken> RegisterAsync(string sim)
            => await ApiClient.PostAsync("/simulator/register", new { sim });

        public static async Task<Newtonsoft.Json.Linq.JToken> UnregisterAsync(string sim)
            => await ApiClient.PostAsync("/simulator/unregister", new { sim });

        public static async Task<Newtonsoft.Json.Linq.JToken> TrainStatusAsync(string sim)
            => await ApiClient.PostAsync("/simulator/trainStatus", new { sim });

        /// <summary>生成扫码请求（signCode / backCode）。</summary>
        public static async Task<Newtonsoft.Json.Linq.JToken> SignQrcodeAsync(string sim, string type)
            => await ApiClient.PostAsync("/simulator/signQrcode", new { sim, type });

        public static async Task<Newtonsoft.Json.Linq.JToken> ScanLoginQrcodeAsync()
            => await ApiClient.PostAsync("/scanlogin/qrcode", new { });

        /// <summary>
        /// scene is concatenated into the query without encoding, so it must already be URL-safe.
        /// </summary>
        public static async Task<Newtonsoft.Json.Linq.JToken> ScanLoginStatusAsync(string scene)
            => await ApiClient.GetAsync("/scanlogin/status", "scene=" + scene);

        public static async Task<Newtonsoft.Json.Linq.JToken> SimSignAsync(string sim, string evt, string photo, string subject, string userId)
        {
            // A dictionary lets the key be the C# keyword event. It also leaves subject and userId
            // out of the JSON entirely when they are empty, rather than sending them as null.
            var body = new Dictionary<string, object> { ["sim"] = sim, ["event"] = evt, ["photo"] = photo };
            if (!string.IsNullOrEmpty(subject)) body["subject"] = subject;
            if (!string.IsNullOrEmpty(userId)) body["userId"] = userId;   // 重登录时切换当前学员 userId
            return await ApiClient.PostAsync("/simulator/simSign", body);
        }

        public static async Task<Newtonsoft.Json.Linq.JToken> ProcessPhotoAsync(string photo, string classid, string sim)
            => await ApiClient.PostAsync("/simulator/processPhoto", new { photo, classid, sim });
    }
}
