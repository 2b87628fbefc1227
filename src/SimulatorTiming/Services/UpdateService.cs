/*
 * Checks a remote version endpoint for a release newer than the running assembly and downloads its
 * installer to the temp folder. CheckAsync reads version data through ApiClient and compares it
 * with CurrentVersion using CompareVersion. It returns an UpdateInfo only when the remote version
 * is strictly newer. DownloadAsync then streams from that UpdateInfo's URL and reports percentage
 * progress.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SimulatorTiming.Services
{
    public static class UpdateService
    {
        /// <summary>
        /// One static client is shared by every DownloadAsync call instead of being created per
        /// download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        public static string CurrentVersion
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// Check for a newer release.
        /// Null when up to date or when no update is available.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            var data = await ApiClient.GetAsync("/license/version", "productType=2");
            var latestVersion = data?["version"]?.ToString();
            var downloadUrl = data?["downloadUrl"]?.ToString();
            // A response missing either field is treated the same as being up to date.
            if (string.IsNullOrEmpty(latestVersion) || string.IsNullOrEmpty(downloadUrl)) return null;
            // An equal or older remote version yields null, e.g. "1.4.2" against "1.4.2" compares
            // as 0.
            if (CompareVersion(latestVersion, CurrentVersion) <= 0) return null;

            return new UpdateInfo
            {
                Version = latestVersion,
                DownloadUrl = downloadUrl,
                ForceUpdate = data?["forceUpdate"]?.Value<bool>() ?? false,
                ReleaseNotes = data?["releaseNotes"]?.ToString()
            };
        }

        /// <summary>
        /// Download the installer to a temp path, reporting 0-100 progress.
        /// Returns the downloaded file path.
        /// </summary>
        public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress)
        {
            var fileName = $"SimulatorTiming_Setup_{info.Version}.exe";
            // FileMode.Create below overwrites any earlier download of the same version.
            var destPath = Path.Combine(Path.GetTempPath(), fileName);

            using (var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // An absent Content-Length becomes 0, which suppresses progress until the final
                // report.
                var total = response.Content.Headers.ContentLength ?? 0L;
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        received += read;
                        if (total > 0)
                        {
                            // The multiplication is done in long, so large files don't overflow;
                            // e.g. 32768 of 65536 bytes reports 50.
                            progress?.Report((int)(received * 100 / total));
                        }
                    }
                }
            }
            // Reports completion even when the length was unknown and no progress was sent in the
            // loop.
            progress?.Report(100);
            return destPath;
        }

        /// <summary>Compare dotted versions: -1 if a &lt; b, 0 if equal, 1 if a &gt; b.</summary>
        public static int CompareVersion(string a, string b)
        {
            var p = (a ?? "0").Split('.');
            var q = (b ?? "0").Split('.');
            // Missing parts count as 0, so "1.2" equals "1.2.0".
            var n = Math.Max(p.Length, q.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < p.Length ? ParseInt(p[i]) : 0;
                int y = i < q.Length ? ParseInt(q[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int ParseInt(string s)
        {
            // A non-numeric part counts as 0, so "1.2.beta" compares equal to "1.2".
            return int.TryParse(s, out var n) ? n : 0;
        }
    }

    /// <summary>
    /// Produced by CheckAsync. DownloadAsync uses Version for the file name and DownloadUrl as the
    /// source.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public bool ForceUpdate { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
