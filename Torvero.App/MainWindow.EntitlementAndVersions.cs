/*
 * Fills the home, usage, plans and account views from the current session, remote-data state,
 * entitlement, subscription, routing settings and checkout flags, and decides whether the running
 * build still meets a release's minimum. RenderEntitlement reads only fields and writes only UI
 * and view-model properties, so it can be called again after any of them changes. It draws both
 * home switches through RenderHomeMode. MinimumVersionSupported compares the running version with
 * the release's minimum through CompareVersions and VersionParts; in AnyTLSOnly builds it also
 * checks the manifest's minimum build number.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
/// <summary>
/// Draws a two-segment switch: the indicator slides under the segment whose Tag is the mode and
/// hides when neither is, e.g. routing mode "direct"; both segments follow editable.
/// </summary>
private static void RenderHomeMode(FrameworkElement indicator, ButtonBase primary, ButtonBase alternate, string mode, bool editable)
{
    var primarySelected = Equals(primary.Tag, mode);
    var alternateSelected = Equals(alternate.Tag, mode);
    indicator.Visibility = primarySelected || alternateSelected ? Visibility.Visible : Visibility.Hidden;
    // When neither segment matches, the alignment falls back to Left, but the indicator is hidden
    // then anyway.
    indicator.HorizontalAlignment = alternateSelected ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    // Marks the selected segment for UI Automation clients; the other segment's status is cleared.
    AutomationProperties.SetItemStatus(primary, primarySelected ? "Selected" : "");
    AutomationProperties.SetItemStatus(alternate, alternateSelected ? "Selected" : "");
    primary.IsEnabled = alternate.IsEnabled = editable;
}

private void RenderEntitlement()
{
    // Before the initial load the button stays off. While a request runs it is enabled only in
    // Connecting or Reconnecting, where Connect_Click treats the click as a cancel through
    // DisconnectAsync.
    viewModel.Home.CanConnect = initialLoadComplete && (!connectionRequestRunning ||
        state.Current is ConnectionState.Connecting or ConnectionState.Reconnecting);
    viewModel.Nodes.CanSelect = CanSelectNode && nodes.Any(item => item.Available);
    var routing = routingSettings.Read();
    var modeEditable = CanChangeHomeMode;
    RenderHomeMode(ConnectionModeIndicator, ConnectionModeButton, HomeProxyButton, routing.ConnectionMode, modeEditable);
    // Routing mode "direct" matches neither segment, so this indicator hides and the title below
    // switches to the direct-mode text.
    RenderHomeMode(RoutingModeIndicator, RoutingModeButton, HomeGlobalButton, routing.Mode, modeEditable);
    HomeRoutingTitle.SetResourceReference(TextBlock.TextProperty,
        routing.Mode == "direct" ? "RoutingDirectMode" : "RoutingModeTitle");
    GuestAccountCard.Visibility = authSession is null ? Visibility.Visible : Visibility.Collapsed;
    StateText.Text = L(remoteDataState switch
    {
        RemoteDataState.Loading => "ControlLoading",
        RemoteDataState.Fresh => "ControlReady",
        _ => "ControlUnavailable"
    });
    // Fresh shows green, Loading the theme's muted brush, and any other state orange, matching the
    // StateText labels above.
    ControlStatusDot.Fill = remoteDataState == RemoteDataState.Fresh ? Brushes.SeaGreen :
        remoteDataState == RemoteDataState.Loading ? (Brush)FindResource("MutedBrush") : Brushes.DarkOrange;
    var selectedPlan = viewModel.Plans.Selected;
    var subscribedPlan = viewModel.Plans.Items.FirstOrDefault(item => item.Id == subscription?.PlanId);
    var hasAccount = authSession is not null;
    // Usage figures show only when signed in and the data is neither Loading nor Unavailable;
    // otherwise the access card takes their place.
    var usageReady = hasAccount && remoteDataState is not RemoteDataState.Loading and not RemoteDataState.Unavailable;
    UsageAccessCard.Visibility = usageReady ? Visibility.Collapsed : Visibility.Visible;
    UsageContent.Visibility = usageReady ? Visibility.Visible : Visibility.Collapsed;
    UsageLoginButton.Visibility = hasAccount ? Visibility.Collapsed : Visibility.Visible;
    UsageRetryButton.Visibility = hasAccount && remoteDataState == RemoteDataState.Unavailable ? Visibility.Visible : Visibility.Collapsed;
    UsageAccessTitle.Text = L(!hasAccount ? "UsageSignInRequired" :
        remoteDataState == RemoteDataState.Unavailable ? "ErrorControl" : "PlansLoading");
    UsageAccessText.Text = hasAccount ? "" : L("UsageSignInDetail");
    UsageAccessText.Visibility = hasAccount ? Visibility.Collapsed : Visibility.Visible;
    // The "d" format is the culture's short date. A missing date gives an empty string, which
    // collapses its row below.
    UsageResetValue.Text = entitlement?.CycleEndsAt?.ToLocalTime().ToString("d") ?? "";
    UsageExpiryValue.Text = entitlement?.ExpiresAt?.ToLocalTime().ToString("d") ?? "";
    UsageResetRow.Visibility = UsageResetValue.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    UsageExpiryRow.Visibility = UsageExpiryValue.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    // The account and home expiry rows copy the usage row's text and visibility, so these lines
    // must run after the usage rows are set.
    AccountExpiryDate.Text = UsageExpiryValue.Text;
    AccountExpiryRow.Visibility = UsageExpiryRow.Visibility;
    HomeExpiryDate.Text = UsageExpiryValue.Text;
    HomeExpiryRow.Visibility = UsageExpiryRow.Visibility;
    // Renewal counts only for an active subscription whose end is still ahead. The hint then reads
    // as renew for the same plan and as switch for another.
    var renewable = subscription is { Status: "active", EndsAt: { } end } && end > DateTimeOffset.UtcNow;
    PlanSelector.Visibility = selectedPlan is null ? Visibility.Collapsed : Visibility.Visible;
    PlanSelector.IsEnabled = CheckoutPanel.IsEnabled = !purchaseRunning && !checkingPayment;
    PlanEmptyText.Visibility = selectedPlan is null && activePaymentOrder is null ? Visibility.Visible : Visibility.Collapsed;
    PlanEmptyText.Text = L(remoteDataState == RemoteDataState.Loading ? "PlansLoading" : "PlansEmpty");
    PlanHintText.Text = renewable && selectedPlan is not null
        ? L(selectedPlan.Id == subscription?.PlanId ? "PlanRenewHint" : "PlanSwitchHint")
        : "";
    PlanHintRow.Visibility = PlanHintText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    PlanSummaryText.Text = hasAccount
        ? L("CurrentPlan") + " · " + (subscribedPlan?.CompactLabel ??
            L(entitlement?.Source == "trial" ? "FreeTrial" : "NoActivePlan")) + (
            entitlement?.ExpiresAt is { } exp ? L("ExpiryFormat", exp.ToLocalTime()) : "")
        : L("PlansGuest");
    viewModel.Plans.PurchaseAction = L(!hasAccount ? "CheckoutSignIn" :
        purchaseRunning ? "CheckoutProcessing" : "CheckoutProceed");
    // A guest may press purchase, which leads to sign-in. A signed-in user also needs fresh data,
    // finished option loading, a quote for exactly the selected plan and no pending payment order.
    viewModel.Plans.CanPurchase = selectedPlan is not null && !purchaseRunning && !checkingPayment &&
        (!hasAccount || (remoteDataState == RemoteDataState.Fresh && !loadingCheckoutOptions &&
        checkoutQuote is not null && quotedPlanId == selectedPlan.Id && activePaymentOrder is null));
    // Without an entitlement the plan view shows placeholders and returns early, so the security
    // summary below is left as it was.
    if (entitlement is null)
    {
        viewModel.Plans.EntitlementTitle = L("CurrentPlan");
        viewModel.Plans.UsageMeterVisible = false;
        viewModel.Plans.Used = viewModel.Plans.Total = viewModel.Plans.Remaining = "—";
        viewModel.Plans.Usage = L("UsagePrompt");
        viewModel.Plans.UsagePercent = 0;
        return;
    }
    viewModel.Plans.Used = FormatBytes(entitlement.UsedBytes);
    // With no quota the total reads Unlimited when access is allowed and a dash when it is not.
    viewModel.Plans.Total = entitlement.QuotaBytes is { } total ? FormatBytes(total) : entitlement.Allowed ? L("Unlimited") : "—";
    viewModel.Plans.EntitlementTitle = subscription is null
        ? entitlement.Source switch
        {
            "trial" => L("FreeTrial"),
            "referral" => L("ReferralEntitlement"),
            _ => L("ActiveEntitlement")
        }
        : L("CurrentPlan") + " · " + (subscribedPlan?.Label ?? subscription.PlanId);
    if (entitlement.QuotaBytes is null)
    {
        viewModel.Plans.Remaining = entitlement.Allowed ? L("Unlimited") : "—";
        viewModel.Plans.UsageMeterVisible = false;
        viewModel.Plans.Usage = L("FairUse") + (subscription?.EndsAt is not null
            ? L("ExpiryFormat", subscription.EndsAt) : "");
    }
    else
    {
        viewModel.Plans.UsageMeterVisible = true;
        viewModel.Plans.Remaining = FormatBytes(entitlement.RemainingBytes.GetValueOrDefault());
        // A quota of 0 shows 0 percent and avoids division by zero. For example, 7.5 GB used of 10
        // GB gives 75, a remaining gauge of 25 and the Usage70 text. Overuse is clamped to 100,
        // which selects QuotaExhausted.
        viewModel.Plans.UsagePercent = entitlement.QuotaBytes!.Value == 0 ? 0 :
            Math.Clamp(entitlement.UsedBytes * 100d / entitlement.QuotaBytes.Value, 0, 100);
        AccountQuotaRemaining.Value = 100 - viewModel.Plans.UsagePercent;
        var pressure = viewModel.Plans.UsagePercent >= 100 ? L("QuotaExhausted") :
            viewModel.Plans.UsagePercent >= 90 ? L("Usage90") :
            viewModel.Plans.UsagePercent >= 70 ? L("Usage70") : "";
        viewModel.Plans.Usage = L("UsedFormat", FormatBytes(entitlement.UsedBytes)) +
            (entitlement.CycleEndsAt is null ? "" : L("ResetFormat",
                entitlement.CycleEndsAt)) + pressure;
    }
    // Any other traffic state leaves SecuritySummary unchanged.
    if (restriction?.TrafficState == "rate_limit")
        viewModel.Home.SecuritySummary = $"{L("SecuritySummary")} · {restriction.RateLimitKbps / 1000} Mbps";
    else if (restriction?.TrafficState == "suspend_new_connections")
        viewModel.Home.SecuritySummary = $"{L("SecuritySummary")} · {LocalizedText.Status("restricted")}";
}

/// <summary>
/// Checks against the release most recently found by the update check.
/// </summary>
private bool MinimumVersionSupported() => MinimumVersionSupported(availableRelease);

private bool MinimumVersionSupported(ReleaseView? release)
{
    // With no known release, nothing blocks the running version.
    if (release is null) return true;
    // The running version is "0.2.0-beta.4" outside AnyTLSOnly builds and the updater's display
    // version inside them. A result below the release minimum means the build is unsupported.
    if (CompareVersions(BuildConfiguration.Current.AnyTLSOnly ? OnlineUpdater.DisplayVersion : "0.2.0-beta.4",
        release.MinimumSupportedVersion) < 0) return false;
    // Non-AnyTLS builds, and releases without a manifest, stop at the version check. Otherwise a
    // manifest that parses to null or lacks MinimumBuild counts as unsupported.
    if (!BuildConfiguration.Current.AnyTLSOnly || string.IsNullOrEmpty(release.Manifest)) return true;
    var manifest = JsonSerializer.Deserialize<OnlineUpdater.Manifest>(release.Manifest,
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    return manifest?.MinimumBuild is { } minimumBuild && minimumBuild <= OnlineUpdater.BuildNumber;
}

/// <summary>
/// The first differing part decides. For example, "1.4" against "1.10.0" compares [1, 4, 0] with
/// [1, 10, 0] and returns a negative value at index 1. Suffixes are ignored, so "0.2.0-beta.4"
/// equals "0.2.0".
/// </summary>
internal static int CompareVersions(string left, string right)
{
    var a = VersionParts(left);
    var b = VersionParts(right);
    for (var index = 0; index < 3; index++) if (a[index] != b[index]) return a[index].CompareTo(b[index]);
    return 0;
}

/// <summary>
/// Major, minor and patch as numbers; a pre-release or build suffix is dropped and a missing or
/// unreadable part counts as 0, e.g. "0.2.0-beta.4" gives [0, 2, 0] and "1.4" gives [1, 4, 0].
/// </summary>
private static int[] VersionParts(string version)
{
    var parts = version.Split('-', '+')[0].Split('.');
    return [.. Enumerable.Range(0, 3).Select(index => index < parts.Length && int.TryParse(parts[index], out var value) ? value : 0)];
}
}
