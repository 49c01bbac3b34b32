using System.Globalization;

namespace Torvero.App.Services;

/// <summary>
/// Test-side stand-in for the client's LocalizedText, which reads WPF resources: the key is its own
/// text, so Get("BillingMonths", 6) gives "BillingMonths 6" and Status("paid") gives "paid".
/// </summary>
internal static class LocalizedText
{
    public static string Get(string key, params object[] arguments) =>
        arguments.Length == 0 ? key : key + " " + string.Join(" ", arguments.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));

    public static string Status(string value) => value;
}
