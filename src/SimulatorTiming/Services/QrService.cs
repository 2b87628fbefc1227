/*
 * Renders text as a QR code bitmap at error-correction level Q, and can return the image as a
 * Base64 PNG without a data: prefix.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace SimulatorTiming.Services
{
    public static class QrService
    {
        /// <summary>把内容生成二维码图片（纠错级别 Q）。</summary>
        public static Bitmap Create(string content, int pixelsPerModule = 12)
        {
            // Each module is pixelsPerModule pixels wide, 12 by default; the caller owns the
            // returned bitmap and disposes it.
            using (var generator = new QRCodeGenerator())
            using (var code = new QRCode(generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q)))
            {
                return code.GetGraphic(pixelsPerModule);
            }
        }

        /// <summary>生成二维码 PNG 并返回 base64。</summary>
        public static string CreateBase64Png(string content)
        {
            using (var bmp = Create(content))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
