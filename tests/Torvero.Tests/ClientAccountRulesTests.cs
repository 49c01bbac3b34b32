/*
 * Tests two client account rules: which links ReferralActivation.Parse accepts as an invite and
 * turns into a code, and which wallet coupon WalletCoupon.PickReminder chooses for the home
 * reminder.
 */
using Torvero.App.Models;
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>Invite links and the home coupon reminder.</summary>
public sealed class ClientAccountRulesTests
{
    /// <summary>
    /// The origin a web invite link must match exactly: https scheme, host localhost and port 8443.
    /// </summary>
    private static readonly Uri InviteBase = new("https://localhost:8443/");

    /// <summary>
    /// Accepted forms are the app scheme's invite host with a single code query, or /r/{code}/ on
    /// the invite origin, and the code comes back upper-cased. A repeated code, a seven-character
    /// code, another host, http, an IP address as host, an extra query or another path all give
    /// null.
    /// </summary>
    [Theory]
    [InlineData("tata-anytls://invite?code=ab12cd34", "AB12CD34")]
    [InlineData("https://localhost:8443/r/ab12cd34/", "AB12CD34")]
    [InlineData("tata-anytls://invite?code=ab12cd34&code=ab12cd34", null)]
    [InlineData("tata-anytls://invite?code=ab12cd3", null)]
    [InlineData("tata-anytls://other?code=ab12cd34", null)]
    [InlineData("http://localhost:8443/r/ab12cd34", null)]
    [InlineData("https://127.0.0.1:8443/r/ab12cd34", null)]
    [InlineData("https://localhost:8443/r/ab12cd34?x=1", null)]
    [InlineData("https://localhost:8443/x/ab12cd34", null)]
    public void ReferralActivationAcceptsOnlyTheAppLinkAndTheInviteOrigin(string link, string? code)
        => Assert.Equal(code, ReferralActivation.Parse(link, InviteBase));

    [Fact]
    public void PickReminderTakesTheLargestSavingThenTheSoonerExpiry()
    {
        var now = DateTimeOffset.UtcNow;
        // Against these prices, LATER and SOONER save 5000 on yearly (30000 to 25000), SMALL saves
        // 1000 on monthly and NOSAVING saves nothing. LATER and SOONER tie, so the expiry three
        // days away beats nine; the expired and used coupons would save 30000 yet are skipped.
        PlanOffer[] plans = [new("monthly", "M", null, 1, 3000, 3000), new("yearly", "Y", null, 12, 30000, 30000)];
        WalletCoupon Coupon(string code, int days, string plan, long payable, string status = "available") =>
            new(code, status, null, now.AddDays(days), new Dictionary<string, long> { [plan] = payable });
        var later = Coupon("LATER", 9, "yearly", 25000);
        var sooner = Coupon("SOONER", 3, "yearly", 25000);
        var expired = Coupon("EXPIRED", -1, "yearly", 0);
        var used = Coupon("USED", 9, "yearly", 0, "used");
        var noSaving = Coupon("NOSAVING", 9, "monthly", 3000);
        var small = Coupon("SMALL", 1, "monthly", 2000);
        var pick = WalletCoupon.PickReminder([later, expired, used, noSaving, small, sooner], plans, now);
        Assert.Equal(("SOONER", "yearly"), (pick!.Value.Coupon.Code, pick.Value.Plan.Id));
        // With only expired, used and no-saving coupons there is nothing to remind about.
        Assert.Null(WalletCoupon.PickReminder([expired, used, noSaving], plans, now));
    }
}
