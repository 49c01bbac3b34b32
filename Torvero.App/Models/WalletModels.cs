/*
 * Client-side wallet logic: it decides whether a coupon is usable now, whether a user without a
 * subscription entitlement should get a reminder, and which coupon and plan pair to show in that
 * reminder. PickReminder returns null when no available coupon lowers any offered plan's price,
 * and negative payable amounts are skipped. OrderView turns raw order fields into display text
 * through LocalizedText, and the referral records only carry data.
 */
using Torvero.App.Services;

namespace Torvero.App.Models;
// Read-only views over the /v1/me/{coupons,orders,referrals}
// endpoints. Client-side projection only.

internal sealed record WalletCoupon(
    string Code,
    string Status,
    DateTimeOffset? StartsAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyDictionary<string, long> PayableByPlan)
{
    /// <summary>
    /// A missing StartsAt counts as already started, ExpiresAt is exclusive, and an empty status
    /// counts the same as "available".
    /// </summary>
    internal bool IsAvailable(DateTimeOffset now) =>
        (StartsAt is not { } startsAt || startsAt <= now)
        && now < ExpiresAt
        && Status is "" or "available";

    // Remind only a user without an active subscription entitlement whose
    // subscription is missing, inactive or expired.
    internal static bool ShouldRemind(
        EntitlementView entitlement,
        SubscriptionView? subscription,
        DateTimeOffset now)
    {
        // An entitlement from a subscription wins even if the subscription record itself looks
        // inactive.
        if (entitlement.Allowed && entitlement.Source == "subscription")
        {
            return false;
        }

        // A null subscription reminds, because null Status is not "active"; an active subscription
        // with no EndsAt does not.
        return subscription?.Status != "active"
               || (subscription?.EndsAt is { } endsAt && endsAt <= now);
    }

    // Picks the available coupon that strictly cuts an offered plan's price
    // the most; ties go to the sooner-expiring coupon.
    internal static (WalletCoupon Coupon, PlanOffer Plan)? PickReminder(
        IEnumerable<WalletCoupon> coupons,
        IEnumerable<PlanOffer> plans,
        DateTimeOffset now) =>
        coupons
            .Where(coupon => coupon.IsAvailable(now))
            .SelectMany(coupon => plans, (coupon, plan) => (coupon, plan))
            .Where(c => c.coupon.PayableByPlan.TryGetValue(c.plan.Id, out var payable)
                        && payable >= 0
                        && payable < c.plan.PriceFen)
            .OrderByDescending(c => c.plan.PriceFen - c.coupon.PayableByPlan[c.plan.Id])
            .ThenBy(c => c.coupon.ExpiresAt)
            .ThenBy(c => c.plan.PriceFen)
            .ThenBy(c => c.plan.Id)
            .ThenBy(c => c.coupon.Code)
            .Select(c => (c.coupon, c.plan))
            .FirstOrDefault() is var match && match.coupon is not null
            ? (match.coupon, match.plan)
            : null;
}

public sealed record OrderView(
    string Id,
    string PlanId,
    long PriceFen,
    string Status,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Joins name, price, status and creation date, e.g. "100 GB · ¥19.90 · &lt;status&gt; ·
    /// 2024-01-05".
    /// </summary>
    public string Label =>
        $"{FriendlyPlanName} · {PriceLabel} · {StatusLabel} · {CreatedAt:yyyy-MM-dd}";

    /// <summary>
    /// Prices are in fen, so dividing by 100 as a decimal gives yuan, e.g. 1990 becomes ¥19.90.
    /// </summary>
    public string PriceLabel => $"¥{PriceFen / 100m:F2}";

    public string StatusLabel => LocalizedText.Status(Status);

    public string FriendlyPlanName
    {
        get
        {
            // Prefixes are matched case-insensitively; an unknown prefix shows the raw plan id.
            var data = PlanId.StartsWith("unlimited-", StringComparison.OrdinalIgnoreCase)
                ? LocalizedText.Get("Unlimited")
                : PlanId.StartsWith("100g-", StringComparison.OrdinalIgnoreCase)
                    ? "100 GB"
                    : PlanId;
            var cycle = PlanId.EndsWith("-monthly", StringComparison.OrdinalIgnoreCase)
                ? LocalizedText.Get("BillingMonthly")
                : PlanId.EndsWith("-quarterly", StringComparison.OrdinalIgnoreCase)
                    ? LocalizedText.Get("BillingQuarterly")
                    : PlanId.EndsWith("-yearly", StringComparison.OrdinalIgnoreCase)
                        ? LocalizedText.Get("BillingYearly")
                        : "";
            // An unknown billing suffix leaves the cycle off, so "100g-trial" shows just "100 GB".
            return string.IsNullOrEmpty(cycle) ? data : $"{data} · {cycle}";
        }
    }
}

public sealed record ReferralRewardView(
    string Id,
    long QuotaBytes,
    long UsedBytes,
    DateTimeOffset? ExpiresAt,
    bool Active);

public sealed record ReferralView(
    string Code,
    string ShareUrl,
    int InvitedCount,
    int ActiveRewards,
    IReadOnlyList<ReferralRewardView> Rewards);
