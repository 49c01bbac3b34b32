/*
 * Immutable records the app displays, several with a Label property that builds one display string
 * from their fields; amounts are kept in fen and shown in yuan.
 */
using Torvero.App.Services;

namespace Torvero.App.Models;

public sealed record PlanView(string Id, string Name, long PriceFen, decimal TrafficGiB, int DeviceLimit, int DurationDays)
{
    /// <summary>
    /// Dividing by the decimal 100m keeps fen exact as yuan, so 1999 fen shows as ¥19.99.
    /// </summary>
    public string Label => $"{Name} · ¥{PriceFen / 100m:F2}";
}

public enum SubscriptionAction
{
    Browse,
    Copy,
    ReturnOnly,
    Unknown
}

public sealed record NotificationView(string Id, string Title, string Body, bool Read)
{
    /// <summary>
    /// Unread items get a leading dot marker, while read ones start with the title.
    /// </summary>
    public string Label => (Read ? "" : "● ") + Title + " · " + Body;
}

public sealed record TicketView(string Id, string Subject, string Status)
{
    public string Label => Subject + " · " + LocalizedText.Status(Status);
}

public sealed record TicketMessageView(string Id, string Actor, string Body, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Any actor other than "support" is labeled as the customer.
    /// </summary>
    public string Label => $"{LocalizedText.Get(Actor == "support" ? "SupportAgent" : "Customer")} · {CreatedAt:yyyy-MM-dd HH:mm}{Environment.NewLine}{Body}";
}

public sealed record RefundView(string Id, string OrderId, long RequestedFen, string Status)
{
    public string Label => $"¥{RequestedFen / 100m:F2} · {LocalizedText.Status(Status)}";
}

/// <summary>
/// Manifest and Signature default to empty strings when not given.
/// </summary>
public sealed record ReleaseView(
    string Version,
    string MinimumSupportedVersion,
    string Notes,
    string DownloadUrl,
    string Manifest = "",
    string Signature = "");

public sealed record DailyUsageView(string Day, long UploadBytes, long DownloadBytes);

public sealed record DeviceUsageView(string DeviceId, string Name, long UploadBytes, long DownloadBytes);
