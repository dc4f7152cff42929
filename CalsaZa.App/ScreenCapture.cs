/*
 * Captures all monitors as one 32-bit image and returns it as PNG bytes; Capture takes any one
 * area of the desktop, such as a single display, in the format asked for.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace CalsaZa.App;

public static class ScreenCapture
{
    public static byte[] CaptureVirtualScreenPng()
    {
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        return Capture(screen.Left, screen.Top, screen.Width, screen.Height, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>Captures one area of the desktop as a 32-bit image in the given format.</summary>
    public static byte[] Capture(int left, int top, int width, int height, System.Drawing.Imaging.ImageFormat format)
    {
        using var bitmap = new System.Drawing.Bitmap(width, height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(left, top, 0, 0, bitmap.Size, System.Drawing.CopyPixelOperation.SourceCopy);
        using var stream = new MemoryStream();
        bitmap.Save(stream, format);
        return stream.ToArray();
    }
}
