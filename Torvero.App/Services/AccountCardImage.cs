using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Torvero.App.Models;

namespace Torvero.App.Services;

/// <summary>
/// The account card: the server-issued QR code that LoginWithQrAsync accepts, with the account
/// number and password printed under it. Rendered cards are frozen, so they can be saved from a
/// worker thread.
/// </summary>
public static partial class AccountCardImage
{
    private const int CardWidth = 480;
    private const int Padding = 32;

    /// <summary>
    /// Draws the card for a server-issued code: product name, the QR code, then "label number" and
    /// "label password". Null when the password cannot be printed (see CanRender).
    /// </summary>
    public static BitmapSource? Render(AccountQrCode code, string password, string productName, string accountLabel, string passwordLabel)
    {
        if (!CanRender(password)) return null;
        var modules = Encode(code);
        // Whole pixels per module keep every module edge on the pixel grid, so the code scans back.
        var scale = (CardWidth - 2 * Padding) / modules.Width;
        var side = modules.Width * scale;
        var title = Text(productName, 26, FontWeights.SemiBold);
        var account = Text($"{accountLabel.Trim()} {code.AccountNumber}", 20, FontWeights.Normal);
        var secret = Text($"{passwordLabel.Trim()} {password}", 20, FontWeights.Normal);
        var qrTop = Padding + title.Height + 16;
        var height = (int)Math.Ceiling(qrTop + side + 16 + account.Height + 8 + secret.Height + Padding);
        var visual = new DrawingVisual();
        RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
        using (var draw = visual.RenderOpen())
        {
            draw.DrawRectangle(Brushes.White, null, new Rect(0, 0, CardWidth, height));
            draw.DrawText(title, new Point((CardWidth - title.Width) / 2, Padding));
            var left = (CardWidth - side) / 2;
            var top = Math.Round(qrTop);
            for (var y = 0; y < modules.Height; y++)
                for (var x = 0; x < modules.Width; x++)
                    if (modules[x, y]) draw.DrawRectangle(Brushes.Black, null, new Rect(left + x * scale, top + y * scale, scale, scale));
            draw.DrawText(account, new Point((CardWidth - account.Width) / 2, top + side + 16));
            draw.DrawText(secret, new Point((CardWidth - secret.Width) / 2, top + side + 16 + account.Height + 8));
        }
        var card = new RenderTargetBitmap(CardWidth, height, 96, 96, PixelFormats.Pbgra32);
        card.Render(visual);
        card.Freeze();
        return card;
    }

    /// <summary>Writes the card as a PNG, replacing a file already at the path.</summary>
    public static void Save(BitmapSource card, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(card));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Reads the account card from a picture (PNG, JPEG, BMP) or a camera frame on any thread; null
    /// when the picture holds no card code or is no picture at all.
    /// </summary>
    public static AccountQrCode? Read(Stream image)
    {
        BitmapSource picture;
        try { picture = BitmapFrame.Create(image, BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException) { return null; }
        var pixels = new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        var stride = pixels.PixelWidth * 4;
        var bgra = new byte[stride * pixels.PixelHeight];
        pixels.CopyPixels(bgra, stride, 0);
        return Decode(bgra, pixels.PixelWidth, pixels.PixelHeight);
    }

    private static FormattedText Text(string text, double size, FontWeight weight) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1.0);
}
