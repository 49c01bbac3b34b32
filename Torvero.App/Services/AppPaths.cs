using System.IO;

namespace Torvero.App.Services;

/// <summary>
/// Where the client keeps its files. DataDirectory is per user and writable
/// (%LOCALAPPDATA%\TataAnyTLS), never the service's %ProgramData%\TataAnyTLS, which only SYSTEM
/// and administrators may open. The cores ship beside the app: App\Runtime\mihomo-anytls.exe.
/// </summary>
public static class AppPaths
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TataAnyTLS");
    public static string ProfilePath => Path.Combine(DataDirectory, "profile.json");
    public static string NodeCatalogPath => Path.Combine(DataDirectory, "node-catalog.json");
    public static string NodeCatalogETagPath => Path.Combine(DataDirectory, "node-catalog.etag");
    public static string MihomoPath => Path.Combine(AppContext.BaseDirectory, "Runtime", "mihomo-anytls.exe");

    /// <summary>Creates DataDirectory when missing; calling it again, from any thread, does nothing.</summary>
    public static void Ensure() => Directory.CreateDirectory(DataDirectory);
}
