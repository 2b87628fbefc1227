/*
 * Holds the current training in static properties that every page and the tray read and write; End
 * resets all of them at once.
 */
using System;

namespace SimulatorTiming.Services
{
    /// <summary>全局训练状态：供各页面刷新界面与系统托盘（最小化到托盘后仍在后台计时计次）。</summary>
    public static class TrainSession
    {
        public static string StudentName { get; set; } = "";
        public static string Subject { get; set; } = "";
        public static string UserId { get; set; } = "";
        public static string ClassId { get; set; } = "";
        public static bool IsTraining { get; set; }

        /// <summary>训练开始时间（Unix 毫秒，UTC）。</summary>
        public static long StartEpochUtc { get; set; }

        /// <summary>距下次拍照还剩秒数。</summary>
        public static int NextPhotoRemain { get; set; }

        /// <summary>
        /// Derived from the wall clock rather than a counter, so it keeps counting while windows
        /// are hidden. It is zero when not training and clamped at zero if the clock moves back
        /// before the start.
        /// </summary>
        public static long ElapsedSeconds
        {
            get
            {
                if (!IsTraining || StartEpochUtc == 0) return 0;
                var elapsed = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - StartEpochUtc) / 1000;
                return elapsed >= 0 ? elapsed : 0;
            }
        }

        public static void End()
        {
            IsTraining = false;
            StudentName = "";
            Subject = "";
            UserId = "";
            ClassId = "";
            StartEpochUtc = 0;
            NextPhotoRemain = 0;
        }

        public static string FormatElapsed()
        {
            var t = TimeSpan.FromSeconds(ElapsedSeconds);
            // Hours are not capped at 24: 90061 seconds prints as 25:01:01.
            return string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
        }
    }
}
