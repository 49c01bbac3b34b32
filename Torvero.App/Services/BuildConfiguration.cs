/*
 * Reads build settings from the assembly's metadata attributes once, because Current is
 * initialised on first access to the type. Load throws InvalidOperationException when a required
 * key is missing or blank, or when a URL that must be present does not come back from
 * TrustedWebUrl.Resolve.
 */
using System.Reflection;

namespace Torvero.App.Services;

public sealed record BuildConfiguration(bool AnyTLSOnly, bool DevelopmentFeatures, Uri ControlPlane, IReadOnlyList<string> CertificatePins, Uri? AnyTLSControlPlane, IReadOnlyList<string> AnyTLSCertificatePins, Uri? Privacy, Uri? Terms, Uri? FairUse, Uri? Support, Uri? InviteBase)
{
    public static BuildConfiguration Current { get; } = Load();
    private static BuildConfiguration Load()
    {
        // Entries with null values are dropped, and keys match case-sensitively; a repeated key
        // makes ToDictionary throw.
        var values = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().Where(value => value.Value is not null).ToDictionary(value => value.Key, value => value.Value!, StringComparer.Ordinal);
        // Only the exact string "Development" turns on development features; "development" leaves
        // them off.
        var development = string.Equals(Required(values, "TorveroEnvironment"), "Development", StringComparison.Ordinal);
        var control = TrustedWebUrl.Resolve(Required(values, "TorveroControlUrl")) ?? throw new InvalidOperationException("TorveroControlUrl must be a trusted HTTPS URL without credentials");
        // A missing key gives an empty list; " a, ,b " yields ["a", "b"].
        var pins = values.GetValueOrDefault("TorveroControlPins", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var anyTLSOnly = string.Equals(values.GetValueOrDefault("AnyTLSOnly"), "true", StringComparison.OrdinalIgnoreCase);
        // The AnyTLS URL and pins are read only in AnyTLS-only builds; otherwise they are null and
        // empty. An absent or unresolved URL throws here.
        var anyTLS = anyTLSOnly ? Optional(values, "AnyTLSControlUrl") ?? throw new InvalidOperationException("Missing AnyTLS v2 control URL") : null;
        var anyTLSPins = anyTLSOnly ? values.GetValueOrDefault("AnyTLSControlPins", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : Array.Empty<string>();
        return new(anyTLSOnly, development, control, pins, anyTLS, anyTLSPins, Optional(values, "TorveroPrivacyUrl"), Optional(values, "TorveroTermsUrl"), Optional(values, "TorveroFairUseUrl"), Optional(values, "TorveroSupportUrl"), Optional(values, "TorveroInviteBaseUrl"));
    }

    private static string Required(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : throw new InvalidOperationException($"Missing compile-time setting: {key}");

    /// <summary>
    /// An absent key gives null, with no error.
    /// </summary>
    private static Uri? Optional(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? TrustedWebUrl.Resolve(value) : null;
}
