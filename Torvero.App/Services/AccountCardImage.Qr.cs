using Torvero.App.Models;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Torvero.App.Services;

/// <summary>
/// The account card's QR code over raw pixels, without WPF: what Render draws and Read decodes.
/// </summary>
public static partial class AccountCardImage
{
    /// <summary>The quiet zone around the code, in modules: 4 is what scanners expect.</summary>
    private const int QuietZone = 4;

    /// <summary>
    /// A password can be printed on the card when it is 1–256 characters (the field's MaxLength)
    /// with no control characters: "Zx9 k2!" can, "" and "a\tb" cannot.
    /// </summary>
    public static bool CanRender(string password) =>
        password.Length is > 0 and <= 256 && !password.Any(char.IsControl);

    /// <summary>
    /// The card's code as modules, one bit per module with the quiet zone included: the text is
    /// the card's own form (AccountQrCode.ToString), so Decode gives back an equal card.
    /// </summary>
    internal static BitMatrix Encode(AccountQrCode code) =>
        new QRCodeWriter().encode(code.ToString(), BarcodeFormat.QR_CODE, 0, 0, new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.M,
            [EncodeHintType.MARGIN] = QuietZone,
        });

    /// <summary>
    /// Decodes a QR code from 32-bit BGRA pixels (a picture or a camera frame) into an account card;
    /// null when there is no code or its text is not a card ("https://example.test" gives null).
    /// </summary>
    internal static AccountQrCode? Decode(byte[] bgra, int width, int height)
    {
        var reader = new BarcodeReaderGeneric { AutoRotate = true };
        reader.Options.PossibleFormats = [BarcodeFormat.QR_CODE];
        reader.Options.TryHarder = true;
        return AccountQrCode.Parse(reader.Decode(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32)?.Text);
    }
}
