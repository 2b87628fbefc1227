// 替身：模拟器计时终端的服务端（授权、更新、模拟器注册、扫码登录、训练记录）。真实服务端无法获得，
// 这里用 HttpListener 实现客户端调用到的接口，状态只保存在内存中。授权接口总是拒绝。
// 用法：mono ApiServer.exe [前缀，默认 http://127.0.0.1:5080/] [数据文件夹，默认程序旁的 data/]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class Server
    {
        private readonly string _prefix;
        private readonly string _dataDir;
        private readonly JArray _terminals;
        private readonly HashSet<string> _registered = new HashSet<string>();
        private readonly Dictionary<string, Scene> _scenes = new Dictionary<string, Scene>();
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        private readonly Dictionary<string, Training> _trainings = new Dictionary<string, Training>();
        private int _lastClassId = 1000;
        private HttpListener _listener;

        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/", args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("替身服务端已启动：" + server._prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string prefix, string dataDir = null)
        {
            _prefix = prefix;
            _dataDir = dataDir ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            _terminals = JArray.Parse(File.ReadAllText(Path.Combine(_dataDir, "terminals.json")));
        }

        /// <summary>开始监听，请求在一个后台线程上逐个处理。</summary>
        public void Start()
        {
            var listener = _listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            var path = req.Url.AbsolutePath;
            resp.KeepAlive = false;
            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            var body = text.Trim() == "" ? new JObject() : JObject.Parse(text);

            byte[] bytes;
            int code = 0;
            string msg = "成功";
            var file = Path.Combine(_dataDir, Path.GetFileName(path));
            if (path.StartsWith("/download/") && File.Exists(file))
            {
                bytes = File.ReadAllBytes(file);
                resp.ContentType = "application/octet-stream";
            }
            else
            {
                JToken data = null;
                try { data = Answer(path, body, req); }
                catch (Refused e) { code = e.Code; msg = e.Message; }
                bytes = Encoding.UTF8.GetBytes(new JObject { ["code"] = code, ["msg"] = msg, ["data"] = data }.ToString(Formatting.None));
                resp.ContentType = "application/json; charset=utf-8";
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + req.HttpMethod + " " + path + " -> " + code + " " + msg);
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }

        private JToken Answer(string path, JObject body, HttpListenerRequest req)
        {
            string sim = (string)body["sim"];
            Training training;
            _trainings.TryGetValue(sim ?? "", out training);
            switch (path)
            {
                case "/license/activate":
                case "/license/check":
                    throw new Refused(1001, "授权校验未通过：激活码无效或不适用于本机");

                case "/license/version":
                {
                    var release = JObject.Parse(File.ReadAllText(Path.Combine(_dataDir, "release.json")));
                    release["downloadUrl"] = req.Url.GetLeftPart(UriPartial.Authority) + "/download/" + release["file"];
                    return release;
                }

                case "/simulator/register":
                {
                    var terminal = _terminals.FirstOrDefault(t => (string)t["sim"] == sim)
                                   ?? throw new Refused(2001, "未找到该SIM卡号对应的终端");
                    _registered.Add(sim);
                    return terminal;
                }

                case "/simulator/unregister":
                    _registered.Remove(sim ?? "");
                    return null;

                case "/scanlogin/qrcode":
                {
                    var scene = Guid.NewGuid().ToString("N");
                    _scenes[scene] = new Scene { Created = DateTime.Now };
                    Console.WriteLine("新的登录场景：" + scene);
                    return new JObject { ["scene"] = scene, ["qrContent"] = "simlogin:" + scene };
                }

                case "/scanlogin/status":
                {
                    var scene = FindScene(req.QueryString["scene"]);
                    if (scene.Login != null) return scene.Login;
                    return new JObject { ["status"] = scene.Expired ? "expired" : "waiting" };
                }

                // 学员手机扫码后确认登录（替身：代替登录服务）
                case "/scanlogin/confirm":
                {
                    var scene = FindScene((string)body["scene"]);
                    if (scene.Expired) throw new Refused(4002, "二维码已过期");
                    string userId = (string)body["userId"], realName = (string)body["realName"];
                    if (string.IsNullOrEmpty(userId)) throw new Refused(4003, "缺少学员信息");
                    _names[userId] = realName;
                    scene.Login = new JObject
                    {
                        ["status"] = "confirmed",
                        ["userId"] = userId,
                        ["realName"] = realName,
                        ["token"] = Guid.NewGuid().ToString("N")
                    };
                    return null;
                }

                case "/simulator/simSign":
                {
                    if (!_registered.Contains(sim ?? "")) throw new Refused(2002, "终端未注册");
                    string userId = (string)body["userId"];
                    if ((string)body["event"] == "1")
                    {
                        if (training != null) throw new Refused(3001, "该终端已有学员在训练");
                        if (string.IsNullOrEmpty((string)body["photo"]) || string.IsNullOrEmpty(userId))
                            throw new Refused(3002, "缺少签到照片或学员信息");
                        string name;
                        _names.TryGetValue(userId, out name);
                        _trainings[sim] = new Training
                        {
                            ClassId = (++_lastClassId).ToString(),
                            UserId = userId,
                            StudentName = name ?? "",
                            Subject = (string)body["subject"] ?? "",
                            Start = DateTime.Now
                        };
                        return new JObject { ["classid"] = _trainings[sim].ClassId };
                    }
                    if (training == null || training.UserId != userId) throw new Refused(3003, "该终端没有该学员的训练");
                    _trainings.Remove(sim);
                    return null;
                }

                case "/simulator/trainStatus":
                    if (training == null) return new JObject { ["training"] = false };
                    return new JObject
                    {
                        ["training"] = true,
                        ["studentName"] = training.StudentName,
                        ["subject"] = training.Subject,
                        ["classid"] = training.ClassId,
                        ["userId"] = training.UserId,
                        ["elapsedSeconds"] = (long)(DateTime.Now - training.Start).TotalSeconds
                    };

                case "/simulator/processPhoto":
                    if (training == null || training.ClassId != (string)body["classid"]) throw new Refused(3004, "课堂不存在或已结束");
                    if (string.IsNullOrEmpty((string)body["photo"])) throw new Refused(3005, "照片为空");
                    return new JObject { ["count"] = ++training.Photos };

                default:
                    throw new Refused(404, "接口不存在");
            }
        }

        private Scene FindScene(string id)
        {
            Scene scene;
            if (id == null || !_scenes.TryGetValue(id, out scene)) throw new Refused(4001, "登录场景不存在");
            return scene;
        }

        private class Scene
        {
            public DateTime Created;
            public JObject Login;
            public bool Expired => Login == null && DateTime.Now - Created > TimeSpan.FromMinutes(5);
        }

        private class Training
        {
            public string ClassId, UserId, StudentName, Subject;
            public DateTime Start;
            public int Photos;
        }

        private class Refused : Exception
        {
            public int Code { get; }
            public Refused(int code, string message) : base(message) { Code = code; }
        }
    }
}
