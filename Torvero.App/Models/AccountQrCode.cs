namespace Torvero.App.Models;

/// <summary>
/// The account card's QR payload: "alrania:1:&lt;account number&gt;:&lt;server code&gt;". The account
/// number is 6–19 ASCII digits and the code is whatever non-blank text the server issued, so
/// "alrania:1:12345678:Zx9" parses and "alrania:1:12ab:Zx9" does not.
/// </summary>
public sealed record AccountQrCode(string AccountNumber, string Code)
{
    private const string Prefix = "alrania:1:";

    public static AccountQrCode? Parse(string? text)
    {
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var parts = text[Prefix.Length..].Split(':', 2);
        if (parts.Length != 2 || parts[0].Length is < 6 or > 19 || parts[0].Any(c => !char.IsAsciiDigit(c))) return null;
        return string.IsNullOrWhiteSpace(parts[1]) || parts[1] != parts[1].Trim() ? null : new(parts[0], parts[1]);
    }

    /// <summary>The text the QR image encodes; Parse(ToString()) gives back an equal card.</summary>
    public override string ToString() => Prefix + AccountNumber + ":" + Code;
}
