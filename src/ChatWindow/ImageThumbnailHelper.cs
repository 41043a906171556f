/*
 * Loads an image file with Eto and scales it so its longer side is at most maxDim pixels, without
 * enlarging small images. It redraws the image with high-quality interpolation into a 32-bit RGBA
 * bitmap and returns it as a base64 PNG data URL. A missing file, a zero-sized image or any load
 * or draw error yields null, and an error also logs a warning.
 */
using Eto.Drawing;
using InlineChat.Logging;
using System;
using System.IO;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Builds compact PNG thumbnails for attachment chips. Returns a data URL ready for <c>img.src</c>.
    /// </summary>
    public static class ImageThumbnailHelper
    {
        public static string TryBuildDataUrl(string filePath, int maxDim = 240)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return null;
            try
            {
                using (var src = new Bitmap(filePath))
                {
                    var w = src.Width;
                    var h = src.Height;
                    if (w <= 0 || h <= 0)
                        return null;
                    // For example, a 1920×1080 image with maxDim 240 gives a scale of 0.125 and a
                    // 240×135 thumbnail. A 100×50 image keeps a scale of 1.0, and Math.Max(1, …)
                    // keeps a very thin image at least one pixel wide.
                    var scale = Math.Min(1.0, (double)maxDim / Math.Max(w, h));
                    var tw = Math.Max(1, (int)Math.Round(w * scale));
                    var th = Math.Max(1, (int)Math.Round(h * scale));
                    using (var thumb = new Bitmap(tw, th, PixelFormat.Format32bppRgba))
                    {
                        using (var g = new Graphics(thumb))
                        {
                            g.ImageInterpolation = ImageInterpolation.High;
                            g.DrawImage(src, 0f, 0f, tw, th);
                        }
                        using (var ms = new MemoryStream())
                        {
                            thumb.Save(ms, ImageFormat.Png);
                            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("ImageThumbnailHelper",
                    "Could not build thumbnail for '" + filePath + "': " + ex.Message, null);
                return null;
            }
        }
    }
}
