/*
 * Builds one shared test environment for all classes in the "App" collection. It points
 * XDG_CONFIG_HOME at a fresh temporary folder, writes two 1280x960 camera images, names their
 * folder in CAMERA_STANDIN_DIR, starts the in-process server on a free loopback port and saves
 * that address as ApiBaseUrl. Photo and WaitForFrame give tests a real frame through
 * CameraService. Dispose stops the server and deletes the temporary folder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using SimulatorTiming.Services;
using Xunit;

namespace SimulatorTiming.Tests
{
    /// <summary>
    /// xUnit builds one AppFixture for every class marked [Collection("App")] and runs those
    /// classes one after another, which matters because they change process-wide environment
    /// variables and stop and restart the same server.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>测试环境：临时设置目录、两路替身摄像头（亮 / 黑），本机空闲端口上的替身服务端。</summary>
    public class AppFixture : IDisposable
    {
        public readonly ApiServer.Server Server;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "simtiming-" + Guid.NewGuid().ToString("N"));

        public AppFixture()
        {
            // Set before LocalStore is first used below, so the settings saved here land under the
            // temporary root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            var cameraDir = Path.Combine(_root, "camera");
            Directory.CreateDirectory(cameraDir);
            SaveImage(Path.Combine(cameraDir, "1-bright.png"), false);
            SaveImage(Path.Combine(cameraDir, "2-black.png"), true);
            Environment.SetEnvironmentVariable("CAMERA_STANDIN_DIR", cameraDir);

            // Port 0 makes the OS pick a free port; the probe is stopped at once so the server can
            // listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new ApiServer.Server(url + "/");
            Server.Start();
            var settings = LocalStore.LoadSettings();
            settings.ApiBaseUrl = url;
            LocalStore.SaveSettings(settings);
        }

        /// <summary>1280x960 的图片：黑色，或明亮的 2x2 随机色块（缩到 640 后仍难压缩）。</summary>
        private static void SaveImage(string path, bool black)
        {
            using (var bmp = new Bitmap(1280, 960, PixelFormat.Format24bppRgb))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
                var bytes = new byte[data.Stride * data.Height];
                var noise = new byte[640 * 480 * 3];
                new Random(7).NextBytes(noise);
                // For the black image the loop never runs and the buffer stays all zero.
                for (int y = 0; y < 960 && !black; y++)
                    for (int x = 0; x < 1280 * 3; x++)
                        bytes[y * data.Stride + x] = (byte)(100 + noise[y / 2 * 1920 + x / 6 * 3 + x % 3] * 150 / 256);
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                bmp.UnlockBits(data);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>打开第 index 路摄像头，等到第一帧后抓拍。</summary>
        public static string Photo(int index = 0)
        {
            using (var camera = new CameraService())
            {
                Assert.True(camera.Start(index));
                WaitForFrame(camera);
                return camera.CaptureBase64Jpeg();
            }
        }

        public static void WaitForFrame(CameraService camera)
        {
            var arrived = new ManualResetEventSlim();
            // The handler is attached only after Start, so only a frame that arrives afterwards
            // counts, and it disposes each bitmap it gets; with no frame within 5000 ms the
            // assertion fails.
            camera.FrameReady += bmp => { bmp.Dispose(); arrived.Set(); };
            Assert.True(arrived.Wait(5000));
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(_root, true);
        }
    }
}
