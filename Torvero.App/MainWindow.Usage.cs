/*
 * Loads the detailed daily and per-device usage for the signed-in account at most once at a time,
 * and renders it only if that account is still signed in.
 */
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
private async Task LoadUsageDetailsAsync()
{
    // The session is captured before the await, so a sign-out or account switch meanwhile discards
    // the result.
    var owner = authSession;
    if (owner is null || usageDetailsLoading) return;
    usageDetailsLoading = true;
    try
    {
        var snapshot = await WithAuthenticatedAsync(session => controlPlane.UsageAsync(session, true));
        if (OwnsAccount(owner)) RenderUsageDetails(snapshot.Days, snapshot.Devices);
    }
    catch (Exception diagnosticError)
    {
        DiagnosticLog.Write("account.usage-details", diagnosticError);
        // The failure is logged in every case but shown only while the Usage tab is selected.
        if (OwnsAccount(owner) && MainNavigation.SelectedItem == UsageTab)
            ShowMessage(L("AccountRefreshUnavailable"), true, "AccountRefreshUnavailable");
    }
    finally { usageDetailsLoading = false; }
}
}
