/*
 * Drives the program's own services against the shared in-process server: licensing, registration,
 * update download, scan login, sign-in and sign-out, and training photos. The server keeps its
 * state in memory across tests. Stop and Start only replace its listener, so each test that starts
 * a training uses its own SIM and user id to avoid the server's "already training" refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SimulatorTiming.Services;
using Xunit;

namespace SimulatorTiming.Tests
{
    /// <summary>各项工作经由程序自己的服务，对替身服务端走一遍。</summary>
    [Collection("App")]
    public class JobTests
    {
        private readonly AppFixture _app;

        public JobTests(AppFixture app) { _app = app; }

        [Fact]
        public async Task ActivationIsRefusedWithTheServersMessage()
        {
            // The server answers every /license/activate with code 1001, so the client is expected
            // to surface that code and message in an ApiException and save no license.
            var ex = await Assert.ThrowsAsync<ApiException>(() => LicenseService.ActivateAsync("ABCDEF123"));
            Assert.Equal(1001, ex.Code);
            Assert.Contains("激活码无效", ex.Message);
            Assert.Null(LocalStore.LoadLicense());
        }

        [Fact]
        public async Task StartupCheckIsRefusedOnlineAndPassesOfflineUntilExpiry()
        {
            var license = new LicenseInfo { Code = "ABCDEF123", MachineCode = MachineCodeService.GetMachineCode(), ExpireTime = DateTime.Now.AddDays(30) };
            var refused = await LicenseService.CheckOnlineAsync(license);
            Assert.False(refused.Passed);
            Assert.Contains("激活码无效", refused.Message);

            // With the server stopped, the check must fall back to the locally stored expiry: 30
            // days ahead passes and is flagged Offline, and one day past fails.
            _app.Server.Stop();
            try
            {
                var offline = await LicenseService.CheckOnlineAsync(license);
                Assert.True(offline.Passed && offline.Offline);
                license.ExpireTime = DateTime.Now.AddDays(-1);
                Assert.False((await LicenseService.CheckOnlineAsync(license)).Passed);
            }
            finally
            {
                // Restarted in finally so later tests in the collection can still reach the server
                // even if an assertion above fails.
                _app.Server.Start();
            }
        }

        [Fact]
        public async Task RegisterKnownSimAndUnregister()
        {
            // The test expects data/terminals.json to list this SIM with tdiDevnum "MNQ-0001"; an
            // unlisted SIM gets code 2001, which surfaces as an ApiException.
            var data = await SimulatorService.RegisterAsync("1440000000001");
            LocalStore.SaveReg(new SimulatorRegInfo { Sim = "1440000000001", Devnum = data.Value<string>("tdiDevnum") });
            Assert.Equal("MNQ-0001", LocalStore.LoadReg().Devnum);
            await Assert.ThrowsAsync<ApiException>(() => SimulatorService.RegisterAsync("1449999999999"));

            await SimulatorService.UnregisterAsync("1440000000001");
            LocalStore.ClearReg();
            Assert.Null(LocalStore.LoadReg());
            // After unregister the SIM is no longer in the server's registered set, so the sign-in
            // is refused with code 2002.
            await Assert.ThrowsAsync<ApiException>(() => SimulatorService.SimSignAsync("1440000000001", "1", "photo", "2", "u1"));
        }

        [Fact]
        public async Task UpdateFindsNewerReleaseAndDownloadsIt()
        {
            Assert.Equal("1.0.9", UpdateService.CurrentVersion);
            // The server builds downloadUrl from the request's own host and port plus /download/
            // and the file named in release.json, so the download comes from this same server.
            var info = await UpdateService.CheckAsync();
            var progress = new Recorder();
            var path = await UpdateService.DownloadAsync(info, progress);
            // The downloaded file must be byte-for-byte the server's data/setup.txt, and the last
            // progress report must be 100.
            var expected = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "setup.txt"));
            Assert.Equal(expected, File.ReadAllBytes(path));
            Assert.Equal(100, progress.Values[progress.Values.Count - 1]);
        }

        [Fact]
        public async Task SignInStartsTrainingOfTheStudent()
        {
            string classid = await SignInAsync("1440000000002", "u2", "张三");
            var status = await SimulatorService.TrainStatusAsync("1440000000002");
            Assert.True(status.Value<bool>("training"));
            Assert.Equal("张三", status.Value<string>("studentName"));
            Assert.Equal(classid, status.Value<string>("classid"));
        }

        [Fact]
        public async Task TrainingPhotosAreCountedForTheirClass()
        {
            string classid = await SignInAsync("1440000000003", "u3", "李四");
            Assert.Equal(1, (await SimulatorService.ProcessPhotoAsync(AppFixture.Photo(), classid, "1440000000003")).Value<int>("count"));
            Assert.Equal(2, (await SimulatorService.ProcessPhotoAsync(AppFixture.Photo(), classid, "1440000000003")).Value<int>("count"));
            // Class ids start counting at 1001 on the server, so "1" never matches the running
            // class and is refused with code 3004.
            await Assert.ThrowsAsync<ApiException>(() => SimulatorService.ProcessPhotoAsync(AppFixture.Photo(), "1", "1440000000003"));

            LocalStore.SaveActive(new ActiveTraining { ClassId = classid, StartEpochUtc = 1234 });
            Assert.Equal(1234, LocalStore.LoadActive().StartEpochUtc);
            LocalStore.ClearActive();
            Assert.Null(LocalStore.LoadActive());
        }

        [Fact]
        public async Task SignOutEndsTrainingAndRestoresLicenseToken()
        {
            await SignInAsync("1440000000004", "u4", "王五");
            // Event "2" ends the training only when the userId matches the one that signed in, and
            // then the server drops the training for that SIM.
            await SimulatorService.SimSignAsync("1440000000004", "2", AppFixture.Photo(), "", "u4");
            Assert.False((await SimulatorService.TrainStatusAsync("1440000000004")).Value<bool>("training"));
            SessionService.RestoreLicenseToken();
            Assert.Null(SessionService.CurrentToken);
            // After the student's token is dropped, the client token must fall back to the saved
            // license token, or null when no license is stored.
            Assert.Equal(LocalStore.LoadLicense()?.Token, ApiClient.Token);
        }

        /// <summary>签到：生成二维码，学员手机确认登录，换用学员 token，拍照签到，返回课堂号。</summary>
        private static async Task<string> SignInAsync(string sim, string userId, string name)
        {
            // Registration comes first because the server refuses simSign for an unregistered SIM.
            await SimulatorService.RegisterAsync(sim);
            string scene = (await SimulatorService.ScanLoginQrcodeAsync()).Value<string>("scene");
            // A fresh scene reads "waiting" until it is confirmed, and becomes "expired" only if
            // it is left unconfirmed for more than 5 minutes.
            Assert.Equal("waiting", (await SimulatorService.ScanLoginStatusAsync(scene)).Value<string>("status"));
            // Stands in for the student's phone by posting the confirmation straight to the
            // server.
            await ApiClient.PostAsync("/scanlogin/confirm", new { scene, userId, realName = name });
            var login = await SimulatorService.ScanLoginStatusAsync(scene);
            Assert.Equal("confirmed", login.Value<string>("status"));
            SessionService.ApplyUserToken(login.Value<string>("token"));
            Assert.Equal(login.Value<string>("token"), ApiClient.Token);
            // Event "1" needs a non-empty photo and userId and no running training on this SIM;
            // the reply carries the new class id.
            var sign = await SimulatorService.SimSignAsync(sim, "1", AppFixture.Photo(), "2", login.Value<string>("userId"));
            return sign.Value<string>("classid");
        }

        private class Recorder : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();
            /// <summary>
            /// Keeps every reported value in order, so the last entry is the final progress.
            /// </summary>
            public void Report(int value) => Values.Add(value);
        }
    }
}
