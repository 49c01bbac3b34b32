using Torvero.App.Models;
using Torvero.App.Services;
using Xunit;
using ZXing.Common;

namespace Torvero.Tests;

/// <summary>The account card's QR code: what the card carries is what QR sign-in reads back.</summary>
public sealed class AccountCardTests
{
    /// <summary>Draws modules as 32-bit BGRA pixels, a whole number of pixels a module, as Render does.</summary>
    private static (byte[] Pixels, int Side) Draw(BitMatrix modules, int scale = 4)
    {
        var side = modules.Width * scale;
        var pixels = new byte[side * side * 4];
        for (var y = 0; y < side; y++)
            for (var x = 0; x < side; x++)
            {
                // Opaque black or white: a transparent pixel reads as white.
                var value = modules[x / scale, y / scale] ? (byte)0 : (byte)255;
                pixels.AsSpan((y * side + x) * 4, 3).Fill(value);
                pixels[(y * side + x) * 4 + 3] = 255;
            }
        return (pixels, side);
    }

    [Fact]
    public void CardCodeReadsBackAsTheIssuedCard()
    {
        var card = new AccountQrCode("123456789012", "Zx9-k2_Q:7");
        var (pixels, side) = Draw(AccountCardImage.Encode(card));
        Assert.Equal(card, AccountCardImage.Decode(pixels, side, side));
    }

    [Fact]
    public void PictureWithoutACardCodeReadsAsNoCard()
    {
        var (blank, blankSide) = Draw(new BitMatrix(40, 40));
        Assert.Null(AccountCardImage.Decode(blank, blankSide, blankSide));
        var other = new ZXing.QrCode.QRCodeWriter().encode("https://localhost/r/AB12CD34", ZXing.BarcodeFormat.QR_CODE, 0, 0);
        var (pixels, side) = Draw(other);
        Assert.Null(AccountCardImage.Decode(pixels, side, side));
    }

    [Theory]
    [InlineData("Zx9 k2!", true)]
    [InlineData("", false)]
    [InlineData("a\tb", false)]
    public void OnlyPrintablePasswordsGoOnTheCard(string password, bool printable)
        => Assert.Equal(printable, AccountCardImage.CanRender(password));
}
