namespace Torvero.App.Services;

using System.Windows;

/// <summary>
/// The languages the client ships. Each name is also the XAML tag of its language item and
/// the file name of its strings: <c>English</c> reads <c>Resources/Strings.English.xaml</c>.
/// </summary>
public enum LanguageMode
{
    SimplifiedChinese,
    TraditionalChinese,
    English
}

/// <summary>
/// Holds the current language and keeps exactly one string dictionary of it merged into the
/// application resources, so <see cref="LocalizedText.Get"/> finds every key there.
/// </summary>
public static class LocaleManager
{
    private static ResourceDictionary? strings;

    public static LanguageMode Current { get; private set; } = LanguageMode.SimplifiedChinese;

    /// <summary>Raised after the dictionary is swapped; may come from any thread.</summary>
    public static event EventHandler? Changed;

    /// <summary>Applies the saved language at start without raising <see cref="Changed"/>.</summary>
    public static void Initialize() => Apply(UiPreferencesStore.Current.Language);

    /// <summary>
    /// Switches to <paramref name="mode"/>, saves it for the next start and raises
    /// <see cref="Changed"/>: Set(English) swaps Strings.SimplifiedChinese for Strings.English.
    /// </summary>
    public static void Set(LanguageMode mode)
    {
        Apply(mode);
        UiPreferencesStore.Update(preferences => preferences with { Language = mode });
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void Apply(LanguageMode mode)
    {
        // An unknown value (a hand-edited preferences file) falls back to the default language.
        if (!Enum.IsDefined(mode)) mode = LanguageMode.SimplifiedChinese;
        var application = Application.Current;
        if (application is null)
        {
            Current = mode;
            return;
        }
        application.Dispatcher.Invoke(() =>
        {
            strings = ThemeManager.Replace(application.Resources, strings, $"Strings.{mode}");
            Current = mode;
        });
    }
}
