/*
 * Checks single service rules: photo size and format, dark-frame detection, behaviour without
 * cameras, QR output, version ordering and the training clock. It joins the "App" collection to
 * use the fixture's camera images and environment, and to run serially with the other tests that
 * read the same environment variable.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SimulatorTiming.Services;
using Xunit;

namespace SimulatorTiming.Tests
{
    [Collection("App")]
    public class ServiceRuleTests
    {
        [Fact]
        public void PhotoIsJpegScaledTo640WithBase64AtMost100KB()
        {
            string photo = AppFixture.Photo();
            // Counts base64 characters, so the limit is 102400 characters. The noisy fixture image
            // keeps the JPEG from shrinking trivially.
            Assert.True(photo.Length <= 100 * 1024, "base64 " + photo.Length);
            using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(photo))))
            {
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
                Assert.Equal(640, Math.Max(img.Width, img.Height));
            }
        }

        [Fact]
        public void DarkFramesAreDetected()
        {
            foreach (var index in new[] { 0, 1 })
                using (var camera = new CameraService())
                {
                    Assert.True(camera.Start(index));
                    AppFixture.WaitForFrame(camera);
                    // The fixture wrote 1-bright.png and 2-black.png; index 0 is expected to be
                    // bright and index 1 dark.
                    Assert.Equal(index == 1, camera.IsLatestFrameDark());
                }
        }

        [Fact]
        public void WithoutCameraNothingIsListedOrStarted()
        {
            var dir = Environment.GetEnvironmentVariable("CAMERA_STANDIN_DIR");
            Environment.SetEnvironmentVariable("CAMERA_STANDIN_DIR", null);
            try
            {
                Assert.Empty(CameraService.ListDevices());
                using (var camera = new CameraService()) Assert.False(camera.Start(0));
            }
            finally
            {
                // Restored in finally because the variable is process-wide and later tests need
                // the cameras back.
                Environment.SetEnvironmentVariable("CAMERA_STANDIN_DIR", dir);
            }
        }

        [Fact]
        public void QrCodeIsPng()
        {
            var png = Convert.FromBase64String(QrService.CreateBase64Png("simlogin:scene"));
            // The first four bytes must be the PNG signature 0x89 'P' 'N' 'G'.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new[] { png[0], png[1], png[2], png[3] });
        }

        [Fact]
        public void VersionsCompareByNumericParts()
        {
            // Parts compare as numbers, so 10 beats 9 where a string comparison would not. Missing
            // parts count as zero, so "1.0" equals "1.0.0", while "1.0.9" loses to "1.1" at the
            // second part.
            Assert.Equal(1, UpdateService.CompareVersion("1.0.10", "1.0.9"));
            Assert.Equal(-1, UpdateService.CompareVersion("1.0.9", "1.1"));
            Assert.Equal(0, UpdateService.CompareVersion("1.0", "1.0.0"));
        }

        [Fact]
        public void TrainSessionTimesOnlyWhileTraining()
        {
            TrainSession.IsTraining = true;
            TrainSession.StudentName = "张三";
            // StartEpochUtc is in milliseconds; 3725 s is 1 h 2 min 5 s, which formats as
            // "01:02:05".
            TrainSession.StartEpochUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 3725 * 1000;
            Assert.Equal(3725, TrainSession.ElapsedSeconds);
            Assert.Equal("01:02:05", TrainSession.FormatElapsed());

            TrainSession.StartEpochUtc = 0; // 未授权计时
            Assert.Equal(0, TrainSession.ElapsedSeconds);

            TrainSession.StartEpochUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60 * 1000;
            // End must reset the clock as well: although a start 60 s ago was just set, the
            // elapsed time afterwards reads "00:00:00" and the student name becomes empty.
            TrainSession.End();
            Assert.False(TrainSession.IsTraining);
            Assert.Equal("", TrainSession.StudentName);
            Assert.Equal("00:00:00", TrainSession.FormatElapsed());
        }
    }
}
