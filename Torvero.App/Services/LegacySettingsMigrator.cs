using System.IO;

namespace Torvero.App.Services;

/// <summary>
/// Carries the settings of the earlier SellanexAnyTLS data directory into DataDirectory once: only
/// while DataDirectory does not exist yet, and only files it lacks (routing-settings.json stays
/// the user's own once written). A failed copy leaves defaults, never a failed start.
/// </summary>
public static class LegacySettingsMigrator
{
    private static readonly string LegacyDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SellanexAnyTLS");

    public static void Migrate()
    {
        try
        {
            if (Directory.Exists(AppPaths.DataDirectory) || !Directory.Exists(LegacyDirectory)) return;
            AppPaths.Ensure();
            foreach (var file in Directory.EnumerateFiles(LegacyDirectory))
            {
                var target = Path.Combine(AppPaths.DataDirectory, Path.GetFileName(file));
                if (!File.Exists(target)) File.Copy(file, target);
            }
            DiagnosticLog.Write("settings.legacy-migrated");
        }
        catch (Exception error) { DiagnosticLog.Write("settings.legacy-migration", error); }
    }
}
