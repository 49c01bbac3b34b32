using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;

namespace Torvero.App.Services;

static class TrayIconFactory
{
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>
    /// Returns the executable's associated icon, then the embedded ICO resource, falling back
    /// to a programmatically drawn shield so the tray icon is never missing.
    /// </summary>
    public static Icon Create()
    {
        // The executable carries a Win32 icon resource, which Windows already renders
        // in Task Manager, Explorer and the taskbar. Prefer it over our own draw.
        var path = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            using var executableIcon = Icon.ExtractAssociatedIcon(path);
            // The using disposes the extracted icon on return, so the caller gets an independent
            // clone and must dispose it.
            if (executableIcon != null) return (Icon)executableIcon.Clone();
        }

        var pack = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/Torvero.ico"));

        var stream = pack?.Stream;

        try
        {
            if (stream != null) return new Icon(stream);
        }
        finally
        {
            // The resource stream is disposed on every path, including when the ICO data fails to
            // load.
            stream?.Dispose();
        }

        // No associated icon and no embedded resource: render the shield ourselves.
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.Transparent);

        using var shieldBrush = new SolidBrush(Color.FromArgb(37, 99, 235));
        graphics.FillEllipse(shieldBrush, 1, 1, 30, 30);

        using var font = new Font("Segoe UI", 15, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.White);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString("tt", font, textBrush, new RectangleF(1, 0, 30, 31), format);

        // Icon.FromHandle does not take ownership of this unmanaged handle. The clone holds its
        // own copy, so the handle is destroyed right after, even if cloning throws.
        var handle = bitmap.GetHicon();
        try
        {
            using var generated = Icon.FromHandle(handle);
            return (Icon)generated.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
