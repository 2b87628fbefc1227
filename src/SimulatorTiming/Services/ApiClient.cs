/*
 * Sends signed JSON requests to the server and unwraps its { code, msg, data } reply. PostAsync
 * and GetAsync both go through BuildRequest and then SendAsync. BuildRequest adds a millisecond
 * timestamp, a random nonce, an MD5 signature and the Bearer token. SendAsync returns data only
 * when code is 0 and otherwise throws ApiException. Token is shared static state set from outside
 * (activation, saved license, user login), so each later request carries whichever token was set
 * last.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimulatorTiming.Services
{
    /// <summary>
    /// 调用服务端 API。
    /// 请求体 JSON / 响应 { code, msg, data } / Bearer Token / X-Timestamp / X-Nonce / X-Sign。
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// Cached on the first read of BaseUrl, so a changed ApiBaseUrl setting takes effect only
        /// after the process restarts.
        /// </summary>
        private static string _baseUrl;

        private static string _signSecret;

        // 混淆入二进制的密钥/地址（XOR + Base64），运行时还原，源码与程序集不出现明文。
        public static string BaseUrl => _baseUrl ?? (_baseUrl = LocalStore.LoadSettings().ApiBaseUrl is string url && url != "" ? url : Unscramble("", 0x5A));

        private static string SignSecret => _signSecret ?? (_signSecret = Unscramble("", 0xA7));

        /// <summary>
        /// Base64-decodes the input, XORs every byte with k and reads the result as UTF-8.
        /// </summary>
        private static string Unscramble(string b64, byte k)
        {
            var d = Convert.FromBase64String(b64);
            for (int i = 0; i < d.Length; i++) d[i] = (byte)(d[i] ^ k);
            return Encoding.UTF8.GetString(d);
        }

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Runs before any member of the class is first used, so the TLS 1.0/1.1/1.2 setting is in
        /// place before any request goes out; if the platform rejects the value, the setting is
        /// simply left as it was.
        /// </summary>
        static ApiClient()
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls |
                    System.Net.SecurityProtocolType.Tls11 |
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>接口请求 token（激活后为授权 token；登录后设置为登录 token，授权 token 暂存）。</summary>
        public static string Token { get; set; }

        public static async Task<JToken> PostAsync(string path, object body)
        {
            var json = body == null ? "{}" : JsonConvert.SerializeObject(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = BuildRequest(HttpMethod.Post, path, content);
            return await SendAsync(request);
        }

        /// <summary>
        /// The query is appended verbatim after '?', so callers must pass it already URL-encoded;
        /// it is not part of the signature.
        /// </summary>
        public static async Task<JToken> GetAsync(string path, string query)
        {
            var request = BuildRequest(HttpMethod.Get, path, null);
            if (!string.IsNullOrEmpty(query))
                request.RequestUri = new Uri(request.RequestUri + "?" + query);
            return await SendAsync(request);
        }

        private static HttpRequestMessage BuildRequest(HttpMethod method, string path, HttpContent content)
        {
            // 网关时间戳按 13 位毫秒解析，必须带毫秒；DateTimeOffset.ToUnixTimeSeconds() 是 10 位秒
            // 会被网关误判为已过期 → “请求时间戳已过期，请校准设备时间”。
            var ts = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
            var nonce = Guid.NewGuid().ToString("N");
            // The signature covers only the upper-cased method, the path without the base URL or
            // query, the timestamp, the nonce and the secret, and never the body; a GET of
            // /scanlogin/status signs "GET/scanlogin/status" + ts + nonce + secret.
            var sign = Md5(method.Method.ToUpper() + path + ts + nonce + SignSecret);

            var request = new HttpRequestMessage(method, BaseUrl + path);
            request.Headers.Add("X-Timestamp", ts);
            request.Headers.Add("X-Nonce", nonce);
            request.Headers.Add("X-Sign", sign);
            if (!string.IsNullOrEmpty(Token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (content != null) request.Content = content;
            return request;
        }

        private static async Task<JToken> SendAsync(HttpRequestMessage request)
        {
            HttpResponseMessage resp;
            try
            {
                resp = await Http.SendAsync(request);
            }
            catch
            {
                // Any transport failure, including the 30 s timeout, becomes code -1, which
                // LicenseService treats as offline.
                throw new ApiException(-1, "网络连接失败，请检查网络后重试");
            }

            var text = await resp.Content.ReadAsStringAsync();
            JObject root;
            // A body that is not JSON, such as an HTML error page, is also mapped to -1; the HTTP
            // status code itself is never checked, only the code in the reply.
            try { root = JObject.Parse(text); }
            catch { throw new ApiException(-1, "服务异常，请稍后重试"); }

            // A reply with no code also counts as -1, so it too takes the offline branch of a
            // license check.
            int code = root["code"] == null ? -1 : root["code"].Value<int>();
            if (code != 0)
            {
                var msg = root["msg"] == null ? null : root["msg"].ToString();
                throw new ApiException(code, string.IsNullOrEmpty(msg) ? "请求失败" : msg);
            }
            return root["data"];
        }

        /// <summary>
        /// Returns the lower-case hex of the MD5 digest of the UTF-8 input, always 32 characters.
        /// </summary>
        private static string Md5(string input)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder();
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    public class ApiException : Exception
    {
        /// <summary>
        /// Holds -1 for network failures or unparseable replies, otherwise the non-zero code sent
        /// by the server.
        /// </summary>
        public int Code { get; }
        public ApiException(int code, string message) : base(message) { Code = code; }
    }
}
