/*
 * Builds the colour test sheet in memory. Each ink plane gets one solid block placed side by side
 * with the others. Six text lines are then drawn with GDI+ into a bitmap four pixels per byte
 * wide, and every dark pixel becomes a large dot in the black plane, so only black carries text.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AlleRel {
    /// <summary>
    /// The colour test sheet as four ink planes (black, cyan, magenta, yellow) of 1652 rows of
    /// 600 bytes; each byte holds four 2-bit dots, the first dot in the high bits.
    /// </summary>
    public sealed class DiagnosticRaster {
        public const int RowBytes = 600, Rows = 1652;
        const byte LargeDots = 0xff;
        public byte[][] Planes { get; private set; }

        /// <summary>A block of each ink, then the lines that identify the sheet in black.</summary>
        public static DiagnosticRaster Page(string printer, string port, string version, DateTimeOffset captured, string operation) {
            // Each plane is 600 × 1652 = 991200 bytes, and stays zero outside the drawn parts.
            var raster = new DiagnosticRaster { Planes = new byte[4][] };
            for (int ink = 0; ink < 4; ink++) {
                var plane = raster.Planes[ink] = new byte[RowBytes * Rows];
                // The block covers rows 120 to 519 and bytes 30+140·ink to 149+140·ink, so ink 3
                // ends at byte 569, inside the 600-byte row.
                for (int y = 120; y < 520; y++)
                    for (int x = 30 + ink * 140; x < 150 + ink * 140; x++) plane[y * RowBytes + x] = LargeDots;
            }
            string[] lines = {
                "AlleRel: цветовой тест", "Принтер: " + printer, "Порт: " + port, "Версия: " + version,
                "Время: " + captured.ToString("yyyy-MM-dd HH:mm:ss zzz"), "Операция: " + operation
            };
            const int top = 600, height = 6 * 70;
            using (var bitmap = new Bitmap(RowBytes * 4, height, PixelFormat.Format32bppArgb))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 40, FontStyle.Regular, GraphicsUnit.Pixel)) {
                graphics.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 120, i * 70);
                var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Stride is in bytes, so a row holds stride/4 pixels.
                var pixels = new int[data.Stride / 4 * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                bitmap.UnlockBits(data);
                var black = raster.Planes[0];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        if ((pixels[y * data.Stride / 4 + x] & 0xff) < 128)
                            black[(top + y) * RowBytes + x / 4] |= (byte)(3 << ((3 - x % 4) * 2));
            }
            return raster;
        }
    }
}
