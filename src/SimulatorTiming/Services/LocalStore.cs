/*
 * Persists small JSON files in a per-user folder, one file per concern, plus a photos subfolder.
 * Every read, write and delete swallows errors. A missing or corrupt file reads as default (null
 * for classes), and a failed write or delete is silent, so callers get no sign that a save was
 * lost. Saving the license also updates ApiClient.Token.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace SimulatorTiming.Services
{
    /// <summary>本机本地数据存储：授权、模拟器注册、设置（存放于 %APPDATA%\SimulatorTiming）。</summary>
    public static class LocalStore
    {
        public static readonly string Dir;

        public static readonly string PhotoDir;

        /// <summary>
        /// The paths are set even if creating the folders fails; later writes into a missing folder
        /// then fail silently in Write.
        /// </summary>
        static LocalStore()
        {
            Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimulatorTiming");
            PhotoDir = Path.Combine(Dir, "photos");
            try
            {
                Directory.CreateDirectory(Dir);
                Directory.CreateDirectory(PhotoDir);
            }
            catch { }
        }

        public static T Read<T>(string fileName)
        {
            try
            {
                var file = Path.Combine(Dir, fileName);
                if (!File.Exists(file)) return default(T);
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
            }
            catch
            {
                return default(T);
            }
        }

        public static void Write(string fileName, object data)
        {
            try
            {
                // Overwrites the whole file with indented JSON on each call.
                File.WriteAllText(Path.Combine(Dir, fileName), JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch { }
        }

        public static LicenseInfo LoadLicense() => Read<LicenseInfo>("license.json");

        /// <summary>
        /// Also sets ApiClient.Token, to null when info is null, so a saved license is used by the
        /// very next request.
        /// </summary>
        public static void SaveLicense(LicenseInfo info)
        {
            Write("license.json", info);
            ApiClient.Token = info?.Token;
        }

        public static SimulatorRegInfo LoadReg() => Read<SimulatorRegInfo>("device.json");

        public static void SaveReg(SimulatorRegInfo reg) => Write("device.json", reg);

        /// <summary>
        /// Once device.json is deleted, LoadReg returns null, as if nothing had ever been saved.
        /// </summary>
        public static void ClearReg()
        {
            try { var f = Path.Combine(Dir, "device.json"); if (File.Exists(f)) File.Delete(f); }
            catch { }
        }

        /// <summary>
        /// Never returns null: a missing or unreadable file gives the defaults of a 720 s interval,
        /// model C1 and no server address.
        /// </summary>
        public static AppSettings LoadSettings() => Read<AppSettings>("settings.json") ?? new AppSettings();

        public static void SaveSettings(AppSettings s) => Write("settings.json", s);

        public static ActiveTraining LoadActive() => Read<ActiveTraining>("active.json");

        public static void SaveActive(ActiveTraining t) => Write("active.json", t);

        /// <summary>
        /// Once active.json is deleted, LoadActive returns null, so there is no training to restore
        /// at the next start.
        /// </summary>
        public static void ClearActive()
        {
            try { var f = Path.Combine(Dir, "active.json"); if (File.Exists(f)) File.Delete(f); }
            catch { }
        }
    }

    /// <summary>进行中的训练（程序异常关闭后重启可恢复）。</summary>
    public class ActiveTraining
    {
        public string UserId { get; set; }
        public string StudentName { get; set; }
        public string Subject { get; set; }
        public string ClassId { get; set; }
        public long StartEpochUtc { get; set; }
        public string SignPhotoPath { get; set; }
    }

    public class LicenseInfo
    {
        public string Code { get; set; }
        public string MachineCode { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// Stored as local time and compared with DateTime.Now when a license check falls back to
        /// offline mode.
        /// </summary>
        public DateTime ExpireTime { get; set; }
        public bool IsFreeVip { get; set; }

        /// <summary>计时功能是否已授权（服务端按激活码发放）。未授权时训练全程不计时，且不考虑考核成绩。</summary>
        public bool TimingEnabled { get; set; }
    }

    /// <summary>模拟器注册信息：设备号、型号、当前所在门店。</summary>
    public class SimulatorRegInfo
    {
        public string Sim { get; set; }
        public long? TdiId { get; set; }
        public string Devnum { get; set; }
        public string Model { get; set; }
        public string Imei { get; set; }
        public long? SchoolId { get; set; }
        public string SchoolName { get; set; }
        public string AreaCode { get; set; }
        public DateTime RegTime { get; set; }
    }

    public class AppSettings
    {
        public int CameraIndex { get; set; }
        /// <summary>全局默认拍照间隔（秒），默认 720 秒（12 分钟）。</summary>
        public int PhotoIntervalSeconds { get; set; } = 720;
        /// <summary>当前模拟器品牌车型（C1=奔驰、BMW=宝马等），随拍照流水上传，用于统计。</summary>
        public string CarModel { get; set; } = "C1";
        /// <summary>服务端地址，为空时使用内置地址。</summary>
        public string ApiBaseUrl { get; set; }
    }
}
