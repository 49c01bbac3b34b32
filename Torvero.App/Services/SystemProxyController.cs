using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace Torvero.App.Services;

/// <summary>
/// Points the current user's Internet Settings proxy at the local mixed port and puts the user's
/// own settings back. The snapshot is a file, so it outlives a crash, and Apply keeps an existing
/// one: Apply(53001, …) after a restart never records 127.0.0.1:53001 as the user's setting.
/// Failures throw InvalidOperationException("SystemProxyUnavailable").
/// </summary>
public sealed class SystemProxyController
{
    private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;
    private readonly string snapshotPath = Path.Combine(AppPaths.DataDirectory, "system-proxy-snapshot.json");

    public bool HasSnapshot => File.Exists(snapshotPath);

    /// <summary>
    /// Snapshots the current settings (once), then sets 127.0.0.1:port for every protocol with
    /// bypassHost, localhost and local names going direct, and drops any PAC script.
    /// </summary>
    public void Apply(int port, string bypassHost) => Guard(() =>
    {
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true);
        if (!HasSnapshot)
        {
            AppPaths.Ensure();
            File.WriteAllText(snapshotPath, JsonSerializer.Serialize(new ProxySnapshot(
                key.GetValue("ProxyEnable") as int?, key.GetValue("ProxyServer") as string,
                key.GetValue("ProxyOverride") as string, key.GetValue("AutoConfigURL") as string)));
        }
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", $"127.0.0.1:{port}", RegistryValueKind.String);
        key.SetValue("ProxyOverride", string.Join(";",
            new[] { bypassHost, "localhost", "127.*", "<local>" }.Where(value => !string.IsNullOrWhiteSpace(value))),
            RegistryValueKind.String);
        key.DeleteValue("AutoConfigURL", false);
        Notify();
    });

    /// <summary>
    /// Writes the snapshot back (a value that was absent is deleted again), tells WinINet, and
    /// deletes the snapshot.
    /// </summary>
    public void Restore() => Guard(() =>
    {
        var snapshot = JsonSerializer.Deserialize<ProxySnapshot>(File.ReadAllText(snapshotPath))
            ?? throw new InvalidDataException("SystemProxyUnavailable");
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKey, true);
        Put(key, "ProxyEnable", snapshot.ProxyEnable, RegistryValueKind.DWord);
        Put(key, "ProxyServer", snapshot.ProxyServer, RegistryValueKind.String);
        Put(key, "ProxyOverride", snapshot.ProxyOverride, RegistryValueKind.String);
        Put(key, "AutoConfigURL", snapshot.AutoConfigURL, RegistryValueKind.String);
        Notify();
        File.Delete(snapshotPath);
    });

    private static void Put(RegistryKey key, string name, object? value, RegistryValueKind kind)
    {
        if (value is null) key.DeleteValue(name, false);
        else key.SetValue(name, value, kind);
    }

    /// <summary>
    /// Running programs reread the settings only after these two notifications.
    /// </summary>
    private static void Notify()
    {
        if (!InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0) ||
            !InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static void Guard(Action action)
    {
        try { action(); }
        catch (Exception error) { throw new InvalidOperationException("SystemProxyUnavailable", error); }
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);

    private sealed record ProxySnapshot(int? ProxyEnable, string? ProxyServer, string? ProxyOverride, string? AutoConfigURL);
}
