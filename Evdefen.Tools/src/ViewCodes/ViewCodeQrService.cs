/*
 * Moves view codes between Revit and the clipboard as images. Each copy method grabs the on-screen
 * pixels of the view window. Two of them add a white footer holding a QR of the code and a
 * caption, and CopyScreenshotWithCode also puts the raw code on the clipboard as text.
 * TryReadFromClipboard decodes a QR from a clipboard image and accepts it only with the RV1:
 * prefix. GDI+ and WPF images are converted through ToBitmapSource and ToBitmap.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BmpBitmapEncoder = System.Windows.Media.Imaging.BmpBitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using ZXing;
using ZXing.QrCode;

namespace Evdefen.Commands.ViewCodes
{
    internal static class ViewCodeQrService
    {
        /// <summary>
        /// Side of the square QR in pixels, used both when encoding and when drawing it into the
        /// footer.
        /// </summary>
        private const int QrSize = 320;
        /// <summary>
        /// Extra canvas height below the screenshot: 20 px top margin, the 320 px QR and 20 px
        /// bottom margin.
        /// </summary>
        private const int FooterHeight = 360;

        /// <summary>
        /// Frees the GDI handle that Bitmap.GetHbitmap allocates; ToBitmapSource calls it in
        /// finally.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        public static void CopyScreenshot(UIView uiView)
        {
            var rectangle = uiView.GetWindowRectangle();
            var width = rectangle.Right - rectangle.Left;
            var height = rectangle.Bottom - rectangle.Top;
            // A zero or negative size cannot make a bitmap, so this raises a clearer message
            // first.
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("Не удалось определить размер окна вида.");

            using (var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                // Copies what is shown on screen, so anything overlapping the view window appears
                // in the image.
                graphics.CopyFromScreen(rectangle.Left, rectangle.Top, 0, 0, bitmap.Size);
                var source = ToBitmapSource(bitmap);
                var data = new System.Windows.DataObject();
                data.SetImage(source);
                // Passing true keeps the image on the clipboard after Revit exits.
                System.Windows.Clipboard.SetDataObject(data, true);
            }
        }

        public static void CopyScreenshotWithQr(UIView uiView, string code)
        {
            var rectangle = uiView.GetWindowRectangle();
            var width = rectangle.Right - rectangle.Left;
            var height = rectangle.Bottom - rectangle.Top;
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("Не удалось определить размер окна вида.");

            using (var screenshot = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var graphics = System.Drawing.Graphics.FromImage(screenshot))
            {
                graphics.CopyFromScreen(rectangle.Left, rectangle.Top, 0, 0, screenshot.Size);
                using (var qr = CreateQr(code))
                using (var canvas = new System.Drawing.Bitmap(width, height + FooterHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                using (var target = System.Drawing.Graphics.FromImage(canvas))
                using (var background = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                using (var foreground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(35, 35, 35)))
                using (var titleFont = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold))
                using (var textFont = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Regular))
                {
                    target.DrawImageUnscaled(screenshot, 0, 0);
                    // The footer starts at the screenshot's bottom edge, y equal to height.
                    target.FillRectangle(background, 0, height, width, FooterHeight);

                    // The QR is right-aligned with a 20 px margin: a 1000 px window gives x = 1000
                    // - 320 - 20 = 660; narrow windows clamp x to 12.
                    var x = Math.Max(12, width - QrSize - 20);
                    var y = height + 20;
                    target.DrawImage(qr, x, y, QrSize, QrSize);

                    // Text uses the width left of the QR, from x 24 with a 20 px gap: 660 - 44 =
                    // 616 px, never below 100.
                    var textWidth = Math.Max(100, x - 44);
                    target.DrawString(EvdefenProduct.Name + " — код вида", titleFont, foreground,
                        new System.Drawing.RectangleF(24f, height + 78, textWidth, 40f));
                    target.DrawString("QR хранит вид, зум, камеру и выделение.\nСкопируйте изображение и используйте команду «Вставить код вида».",
                        textFont, foreground, new System.Drawing.RectangleF(24f, height + 128, textWidth, 100f));

                    var source = ToBitmapSource(canvas);
                    var data = new System.Windows.DataObject();
                    data.SetImage(source);
                    System.Windows.Clipboard.SetDataObject(data, true);
                }
            }
        }

        public static void CopyScreenshotWithCode(UIView uiView, string code)
        {
            var rectangle = uiView.GetWindowRectangle();
            var width = rectangle.Right - rectangle.Left;
            var height = rectangle.Bottom - rectangle.Top;
            if (width <= 0 || height <= 0)
                throw new InvalidOperationException("Не удалось определить размер окна вида.");

            using (var screenshot = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var graphics = System.Drawing.Graphics.FromImage(screenshot))
            {
                graphics.CopyFromScreen(rectangle.Left, rectangle.Top, 0, 0, screenshot.Size);
                using (var qr = CreateQr(code))
                using (var canvas = new System.Drawing.Bitmap(width, height + FooterHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                using (var target = System.Drawing.Graphics.FromImage(canvas))
                using (var background = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                using (var foreground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(35, 35, 35)))
                using (var titleFont = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold))
                using (var codeFont = new System.Drawing.Font("Consolas", 8f, System.Drawing.FontStyle.Regular))
                {
                    target.DrawImageUnscaled(screenshot, 0, 0);
                    target.FillRectangle(background, 0, height, width, FooterHeight);

                    var x = Math.Max(12, width - QrSize - 20);
                    var y = height + 20;
                    target.DrawImage(qr, x, y, QrSize, QrSize);

                    var textWidth = Math.Max(100, x - 44);
                    target.DrawString(EvdefenProduct.Name + " — код вида", titleFont, foreground,
                        new System.Drawing.RectangleF(24f, height + 78, textWidth, 40f));
                    // The code is hard-wrapped every 64 characters so long unbroken codes still
                    // break inside the box; text beyond its 190 px height is clipped, while the QR
                    // holds the full code.
                    target.DrawString(WrapCode(code, 64), codeFont, foreground,
                        new System.Drawing.RectangleF(24f, height + 128, textWidth, 190f));

                    var source = ToBitmapSource(canvas);
                    var data = new System.Windows.DataObject();
                    data.SetImage(source);
                    // Besides the image, the plain code is set as text, so pasting into a text
                    // field gives the code itself.
                    data.SetText(code);
                    System.Windows.Clipboard.SetDataObject(data, true);
                }
            }
        }

        public static bool TryReadFromClipboard(out string code)
        {
            code = null;
            // Only an image is read here; text on the clipboard is ignored.
            if (!System.Windows.Clipboard.ContainsImage())
                return false;

            var source = System.Windows.Clipboard.GetImage();
            if (source == null)
                return false;

            using (var bitmap = ToBitmap(source))
            {
                // QR only, with rotation and the slower thorough search, so a code inside a full
                // screenshot can still be found.
                var reader = new BarcodeReader
                {
                    AutoRotate = true,
                    Options = new ZXing.Common.DecodingOptions
                    {
                        PossibleFormats = new[] { BarcodeFormat.QR_CODE },
                        TryHarder = true
                    }
                };
                var result = reader.Decode(bitmap);
                if (result == null || string.IsNullOrWhiteSpace(result.Text))
                    return false;

                code = result.Text.Trim();
                // A decoded QR without the RV1: prefix, compared ignoring case, is rejected,
                // though code still holds its text.
                return code.StartsWith("RV1:", StringComparison.OrdinalIgnoreCase);
            }
        }

        private static System.Drawing.Bitmap CreateQr(string code)
        {
            // Error correction level M and a 2-module margin; UTF-8 lets the code carry non-ASCII
            // characters.
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Width = QrSize,
                    Height = QrSize,
                    Margin = 2,
                    CharacterSet = "UTF-8",
                    ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.M
                }
            };
            return writer.Write(code);
        }

        private static string WrapCode(string code, int lineLength)
        {
            if (string.IsNullOrEmpty(code) || lineLength <= 0)
                return code;

            // For a 150-character code and length 64 the loop appends 0–63, 64–127 and 128–149,
            // separated by two line breaks.
            var builder = new System.Text.StringBuilder(code.Length + code.Length / lineLength);
            for (var start = 0; start < code.Length; start += lineLength)
            {
                if (start > 0)
                    builder.AppendLine();
                builder.Append(code, start, Math.Min(lineLength, code.Length - start));
            }

            return builder.ToString();
        }

        private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI object outside garbage collection; the finally block frees
            // it once the BitmapSource is built.
            var handle = bitmap.GetHbitmap();
            try
            {
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    handle,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the source read-only so it can be used from other threads.
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(handle);
            }
        }

        private static System.Drawing.Bitmap ToBitmap(System.Windows.Media.Imaging.BitmapSource source)
        {
            // Converts by encoding the WPF image to BMP in memory and reading it back with GDI+.
            var encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Position = 0;
                using (var image = new System.Drawing.Bitmap(stream))
                    return new System.Drawing.Bitmap(image);
            }
        }
    }
}
