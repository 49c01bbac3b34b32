using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvero.App.Services;

/// <summary>Window and tray choices that are not routing settings.</summary>
public sealed record UiPreferences
{
    public bool WelcomeRegistrationDismissed { get; init; }
    public bool TrayShowRates { get; init; }
    public LanguageMode Language { get; init; } = LanguageMode.SimplifiedChinese;
    public ThemeMode Theme { get; init; } = ThemeMode.System;
    public ThemePalette Palette { get; init; } = ThemePalette.Aurora;
}

/// <summary>
/// Keeps <see cref="UiPreferences"/> in ui-preferences.json beside the routing settings.
/// Neither member throws: a missing or malformed file reads as the defaults, and a failed
/// write keeps the new value for this run only.
/// </summary>
public static class UiPreferencesStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
    private static UiPreferences? current;

    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "ui-preferences.json");

    public static UiPreferences Current
    {
        get
        {
            lock (Gate) return current ??= Read();
        }
    }

    /// <summary>Applies <paramref name="change"/> to the current value and saves the result.</summary>
    public static void Update(Func<UiPreferences, UiPreferences> change)
    {
        lock (Gate)
        {
            current = change(current ?? Read());
            try
            {
                AppPaths.Ensure();
                var temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(current, Options));
                File.Move(temporary, FilePath, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Write("UiPreferencesSaveFailed", error);
            }
        }
    }

    private static UiPreferences Read()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(FilePath), Options) ?? new() : new();
        }
        catch { return new(); }
    }
}
