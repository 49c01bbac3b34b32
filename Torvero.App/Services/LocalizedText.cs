/*
 * Looks up localized strings in the WPF application resources and formats them with the current
 * culture when arguments are given. A key with no string resource is returned as the text itself.
 * Status maps known status codes, ignoring case, to their resource keys and returns unknown codes
 * unchanged.
 */
namespace Torvero.App.Services;

using System.Globalization;
using System.Windows;

internal static class LocalizedText
{
    public static bool IsEnglish => LocaleManager.Current == LanguageMode.English;

    public static bool IsTraditional => LocaleManager.Current == LanguageMode.TraditionalChinese;

    public static string Get(string key, params object[] arguments)
    {
        var format = Application.Current.TryFindResource(key) as string ?? key;
        // Without arguments the text is returned as is, so literal braces in it do not need
        // escaping.
        return arguments.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, arguments);
    }

    public static string Status(string value)
    {
        var key = value.ToLowerInvariant() switch
        {
            "paid" => "StatusPaid",
            "pending" => "StatusPending",
            "failed" => "StatusFailed",
            "cancelled" => "StatusCancelled",
            "open" => "StatusOpen",
            "closed" => "StatusClosed",
            "approved" => "StatusApproved",
            "rejected" => "StatusRejected",
            "processing" => "StatusProcessing",
            "refunded" => "StatusRefunded",
            "expired" => "StatusExpired",
            "partially_refunded" => "StatusPartiallyRefunded",
            _ => string.Empty
        };
        return key.Length == 0 ? value : Get(key);
    }
}
