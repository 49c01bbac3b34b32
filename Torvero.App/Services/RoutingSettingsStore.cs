/*
 * Stores routing settings as JSON in the app data directory, validating them before each save and
 * falling back to defaults when the file is missing or unreadable. Save writes a temporary file
 * and then moves it over the target. A separate path handles a switch between global and exclude
 * only: it runs a caller-supplied mode switch, saves, and on failure reads the live mode back to
 * roll it back. Network identifiers are hashed with a salt kept in the same directory, producing
 * the hex form that Validate requires for trusted networks.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvero.App.Models;
namespace Torvero.App.Services;
public sealed record RoutingSettings(string Mode, bool AllowLan, IReadOnlyList<string> ExcludedDomains, IReadOnlyList<string> ExcludedCidrs,
    IReadOnlyList<string> BlockedApplications, bool AutoConnectOnLaunch, bool AutoConnectOnNetwork,
    bool SkipTrustedNetworks, IReadOnlyList<string> TrustedNetworkHashes)
{
    public string ConnectionMode { get; init; } = "tun";
    public bool AutoReconnect { get; init; } = true;
    public string SelectedNodeId { get; init; } = "auto";
    public string LastConnectedNodeId { get; init; } = "";
    /// <summary>
    /// Omitted init properties keep their initializers, so Default connects in "tun" mode,
    /// reconnects automatically and selects "auto".
    /// </summary>
    public static RoutingSettings Default { get; } = new("exclude", true, Array.Empty<string>(), Array.Empty<string>(),
        Array.Empty<string>(), false, false, false, Array.Empty<string>());
}
public sealed class RoutingSettingsStore
{
    private readonly string path = Path.Combine(AppPaths.DataDirectory, "routing-settings.json");
    public RoutingSettings Read()
    {
        try
        {
            // Any read or deserialization failure is swallowed and returns Default rather than
            // throwing.
            return !File.Exists(path) ? RoutingSettings.Default
                : JsonSerializer.Deserialize<RoutingSettings>(File.ReadAllText(path)) ?? RoutingSettings.Default;
        }
        catch { return RoutingSettings.Default; }
    }
    public void Save(RoutingSettings settings)
    {
        Validate(settings);
        AppPaths.Ensure();
        // Writing a temporary file first and then moving it with overwrite replaces the settings
        // in a single move, instead of rewriting the target in place.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// True only when both modes are global or exclude and differ, and the serialized records match
    /// once the new Mode is swapped back, meaning no other field changed; a switch to or from
    /// "direct" never qualifies.
    /// </summary>
    internal static bool IsModeOnlyChange(RoutingSettings current, RoutingSettings updated) =>
        current.Mode is "global" or "exclude" && updated.Mode is "global" or "exclude" && current.Mode != updated.Mode
        && JsonSerializer.Serialize(current) == JsonSerializer.Serialize(updated with { Mode = current.Mode });
    internal static async Task ApplyModeChangeAsync(RoutingSettings current, RoutingSettings updated,
        Func<string, string, Task> changeMode, Func<Task<string>> readMode, Action<RoutingSettings> save)
    {
        if (!IsModeOnlyChange(current, updated)) throw new InvalidDataException("InvalidRoutingRules");
        try
        {
            // Save runs only after the mode switch succeeds, so the file never records a mode the
            // switch rejected.
            await changeMode(current.Mode, updated.Mode);
            save(updated);
        }
        catch (Exception error)
        {
            try
            {
                // On failure, the live mode decides what happens next: if it equals the new mode
                // it is switched back, and if it is still the old mode nothing is undone. Any
                // other value, or a throw during rollback, becomes RoutingRollbackFailed carrying
                // both errors. Otherwise the original error is rethrown.
                var actual = await readMode();
                if (actual == updated.Mode)
                    await changeMode(updated.Mode, current.Mode);
                else if (actual != current.Mode)
                    throw new InvalidOperationException("RoutingRollbackFailed");
            }
            catch (Exception rollbackFailure)
            {
                throw new InvalidOperationException("RoutingRollbackFailed", new AggregateException(error, rollbackFailure));
            }
            throw;
        }
    }
    public static string HashNetworkId(string value)
    {
        var saltPath = Path.Combine(AppPaths.DataDirectory, "network.salt");
        AppPaths.Ensure();
        // The 32-byte random salt is created once and then reused, so the same network ID always
        // hashes to the same 64-character lowercase hex string.
        var salt = File.Exists(saltPath) ? File.ReadAllBytes(saltPath) : RandomNumberGenerator.GetBytes(32);
        if (!File.Exists(saltPath)) File.WriteAllBytes(saltPath, salt);
        return Convert.ToHexString(SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(value)).ToArray())).ToLowerInvariant();
    }
    public static void Validate(RoutingSettings settings)
    {
        if (settings.Mode is not ("global" or "exclude" or "direct")
            || settings.ConnectionMode is not ("tun" or "systemProxy"))
            throw new InvalidDataException("InvalidRoutingRules");
        var profile = new RoutingProfile(settings.Mode, settings.AllowLan, settings.ExcludedDomains, settings.ExcludedCidrs, settings.BlockedApplications);
        // The size limits are checked on the lists exposed by RoutingProfile, not on the raw
        // settings lists.
        if (profile.ExcludedDomains.Count > 256 || profile.ExcludedCidrs.Count > 128 || profile.WindowsBlockedApps.Count > 128)
            throw new InvalidDataException("InvalidRoutingRules");
        if (profile.ExcludedDomains.Any(value => Uri.CheckHostName(value) != UriHostNameType.Dns || IPAddress.TryParse(value, out _)))
            throw new InvalidDataException("InvalidRoutingRules");
        if (profile.ExcludedCidrs.Any(value => !IsCidr(value)))
            throw new InvalidDataException("InvalidRoutingRules");
        if (profile.WindowsBlockedApps.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("InvalidRoutingRules");
        // Each trusted hash must be 64 hex characters, the length of a hex-encoded SHA-256 digest.
        if (settings.TrustedNetworkHashes.Any(value => value.Length != 64 || value.Any(character => !Uri.IsHexDigit(character))))
            throw new InvalidDataException("InvalidRoutingRules");
    }
    private static bool IsCidr(string value)
    {
        var parts = value.Split('/', 2);
        return parts.Length == 2 && IPAddress.TryParse(parts[0], out var address)
            && int.TryParse(parts[1], out var prefix)
            && (address.AddressFamily == AddressFamily.InterNetwork ? prefix is >= 0 and <= 32 : prefix is >= 0 and <= 128);
    }
}
