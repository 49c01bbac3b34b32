/*
 * Records describing plan offers, the caller's entitlement and a subscription. PlanOffer turns fen
 * prices into yuan labels and byte quotas into decimal-gigabyte labels, fetching wording through
 * LocalizedText. IsChosen is its only mutable state and the only property that raises
 * PropertyChanged.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;
using Torvero.App.Services;

namespace Torvero.App.Models;

public sealed record PlanOffer(string Id, string DisplayName, long? QuotaBytes, int DurationMonths, long PriceFen, long OriginalPriceFen)
    : INotifyPropertyChanged
{
    private bool isChosen;

    public int SavingsPercent { get; init; }
    public bool HasPromotion => OriginalPriceFen > PriceFen;
    /// <summary>
    /// Divides by 10^9, not 2^30, so 2_500_000_000 bytes shows as "2.5 GB"; a null quota shows the
    /// Unlimited text.
    /// </summary>
    public string QuotaLabel => QuotaBytes is { } b ? $"{b / 1_000_000_000m:0.##} GB" : LocalizedText.Get("Unlimited");
    public string PeriodLabel => FormatPeriod(DurationMonths);
    public string CompactLabel => $"{QuotaLabel} · {PeriodLabel}";

    /// <summary>
    /// Only 1, 3 and 12 months have their own text; any other count, such as 6, is passed into the
    /// BillingMonths text.
    /// </summary>
    internal static string FormatPeriod(int months) => months switch
    {
        1 => LocalizedText.Get("BillingMonthly"),
        3 => LocalizedText.Get("BillingQuarterly"),
        12 => LocalizedText.Get("BillingYearly"),
        _ => LocalizedText.Get("BillingMonths", months),
    };

    /// <summary>
    /// Kept out of JSON, so selection state is not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsChosen
    {
        get => isChosen;
        internal set
        {
            // Equal assignments return early, so listeners are notified only on a real change.
            if (isChosen == value)
            {
                return;
            }
            isChosen = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChosen)));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public string PromotionLabel => LocalizedText.Get("LimitedTimeOffer");
    public string OriginalPriceLabel => LocalizedText.Get("OriginalPrice", OriginalPriceFen / 100m);
    public string ActivityPriceLabel => LocalizedText.Get("ActivityPrice", PriceFen / 100m);
    /// <summary>
    /// Fen are divided by 100, so 1990 shows as "¥19.90".
    /// </summary>
    public string PriceValueLabel => $"¥{PriceFen / 100m:F2}";
    public string OriginalPriceValueLabel => $"¥{OriginalPriceFen / 100m:F2}";
    public string DiscountLabel => LocalizedText.Get("SavePercent", SavingsPercent);
    /// <summary>
    /// The discount part is appended only when the original price exceeds the current price.
    /// </summary>
    public string Label => $"{QuotaLabel} · {PeriodLabel} · {ActivityPriceLabel}{(HasPromotion ? " · " + DiscountLabel : "")}";
}

public sealed record EntitlementView(bool Allowed, string Source, string Reason, long? QuotaBytes, long UsedBytes, long? RemainingBytes, DateTimeOffset? ExpiresAt, DateTimeOffset? CycleEndsAt);

public sealed record SubscriptionView(string PlanId, DateTimeOffset? StartsAt, DateTimeOffset? EndsAt, string Status);
