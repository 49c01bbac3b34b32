using System.ComponentModel;
using System.Windows;
using Torvero.App.Models;
using Torvero.App.Services;
using System.Net.NetworkInformation;
using System.Windows.Threading;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private async Task LoadCheckoutOptionsAsync(bool refreshWallet = false)
    {
        // The captured revision, owner and plan let IsCheckoutCurrent discard results once a newer
        // load started or the session or selected plan has changed during an await.
        var revision = ++checkoutRevision;
        var owner = authSession;
        var plan = viewModel.Plans.Selected;
        checkoutExpiryTimer.Stop();
        checkoutWalletExpiry = null;
        quotedPlanId = null;
        checkoutQuote = null;
        if (refreshWallet)
        {
            checkoutCoupons = [];
            checkoutWalletFailed = false;
        }
        loadingCheckoutOptions = owner is not null && plan is not null;
        CheckoutStatusText.Text = "";
        if (owner is null || plan is null)
        {
            if (plan is not null)
            {
                // Without a session the quote is the list price with no code and no discount, so
                // 3000 fen gives ("", 3000, 0, 3000).
                checkoutQuote = (string.Empty, plan.PriceFen, 0, plan.PriceFen);
                quotedPlanId = plan.Id;
            }
            RenderCheckout();
            return;
        }
        RenderCheckout();
        try
        {
            if (refreshWallet)
            {
                try
                {
                    var coupons = await WithAuthenticatedAsync(session =>
                    {
                        // An account switch abandons the call instead of failing it.
                        if (!OwnsAccount(owner)) throw new OperationCanceledException();
                        return controlPlane.CheckoutCouponsAsync(session, plan.Id);
                    });
                    if (IsCheckoutCurrent(revision, owner, plan))
                    {
                        // Only a coupon that leaves 0 up to below the price to pay applies: on a
                        // 3000 plan, 2999 passes and 3000 fails. Sorted by smallest payable, then
                        // earliest expiry, then code, so Automatic picks the largest saving.
                        checkoutCoupons = coupons
                            .Where(coupon => coupon.PayableFen >= 0 && coupon.PayableFen < plan.PriceFen)
                            .OrderBy(coupon => coupon.PayableFen)
                            .ThenBy(coupon => coupon.ExpiresAt)
                            .ThenBy(coupon => coupon.Code, StringComparer.Ordinal)
                            .ToArray();
                    }
                }
                catch (Exception exception) when (IsCheckoutCurrent(revision, owner, plan))
                {
                    // Do not invent "no coupons" when only the optional coupon
                    // list cannot be read.
                    checkoutWalletFailed = true;
                    DiagnosticLog.Write("checkout.wallet", exception);
                }
            }
            if (!IsCheckoutCurrent(revision, owner, plan)) return;
            // Coupons which expired while the dialog was open are dropped
            // before a coupon is chosen for the quote.
            var now = DateTimeOffset.UtcNow;
            checkoutCoupons = checkoutCoupons.Where(coupon => coupon.ExpiresAt > now).ToArray();
            var selectedCoupon = checkoutPromotion switch
            {
                CheckoutPromotion.Automatic => checkoutCoupons.FirstOrDefault(),
                CheckoutPromotion.Wallet => checkoutCoupons.FirstOrDefault(c => c.Code == checkoutCouponCode),
                _ => default
            };
            var code = checkoutPromotion == CheckoutPromotion.Code ? checkoutCouponCode : selectedCoupon.Code ?? "";
            // An empty code that is not forced skips the server quote and charges the list price.
            var quote = code.Length == 0 && !forceCheckoutQuote
                ? (string.Empty, plan.PriceFen, 0L, plan.PriceFen)
                : await WithAuthenticatedAsync(session =>
                {
                    if (!OwnsAccount(owner)) throw new OperationCanceledException();
                    return controlPlane.CheckoutQuoteAsync(session, plan.Id, code);
                });
            if (!IsCheckoutCurrent(revision, owner, plan)) return;
            // The chosen coupon expired while the quote was awaited, so the load restarts without
            // refetching the wallet.
            if (selectedCoupon.Code is not null && selectedCoupon.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _ = LoadCheckoutOptionsAsync(false);
                return;
            }
            checkoutQuote = quote;
            quotedPlanId = plan.Id;
            if (selectedCoupon.Code is not null)
            {
                checkoutWalletExpiry = selectedCoupon.ExpiresAt;
                // Clamped to between 1 ms and int.MaxValue ms, so an expiry that has already
                // passed fires almost at once and a distant one stays in range.
                checkoutExpiryTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(
                    (selectedCoupon.ExpiresAt - DateTimeOffset.UtcNow).TotalMilliseconds,
                    1, int.MaxValue));
                checkoutExpiryTimer.Start();
            }
        }
        catch (Exception exception)
        {
            if (IsCheckoutCurrent(revision, owner, plan)) CheckoutStatusText.Text = FriendlyError(exception);
        }
        finally
        {
            // Only the current load clears the loading flag, so a stale completion cannot end a
            // newer load's busy state.
            if (IsCheckoutCurrent(revision, owner, plan))
            {
                loadingCheckoutOptions = false;
                RenderCheckout();
            }
        }
    }

    /// <summary>
    /// A checkout result is stale once the checkout revision moved on, the account changed or
    /// another plan is selected: a load of revision 4 that returns after a code was applied
    /// (revision 5) is dropped.
    /// </summary>
    private bool IsCheckoutCurrent(long revision, AuthSession owner, PlanOffer plan)
        => revision == checkoutRevision && OwnsAccount(owner) && viewModel.Plans.Selected?.Id == plan.Id;

    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (BuildConfiguration.Current.AnyTLSOnly)
        {
            // The system cannot wait for an async handler. The user path remains
            // non-quitting until disconnect and network restoration have both
            // succeeded.
            e.Cancel = true;
            // Repeated close requests are ignored while a shutdown is running.
            if (exitRequested) { return; }
            exitRequested = true;
            try
            {
                var operation = connectionOperation;
                await DisconnectAsync();
                // A connect still in flight may finish after the first disconnect, so wait up to
                // 75 s and disconnect again; a timeout throws into the catch below.
                if (operation is not null) { await operation.WaitAsync(TimeSpan.FromSeconds(75)); await DisconnectAsync(); }
                // Any state other than Disconnected keeps the window open and allows another
                // attempt.
                if (state.Current != ConnectionState.Disconnected)
                {
                    exitRequested = false;
                    return;
                }
                // With this handler removed, the Close queued at the end passes straight through.
                Closing -= MainWindow_Closing;
            }
            catch (Exception ex)
            {
                exitRequested = false;
                ShowError(ex);
                return;
            }
        }
        qrCapture?.Cancel();
        latencyProbeCancellation.Cancel();
        timer.Stop();
        sessionTimer.Stop();
        homeAnnouncementTimer.Stop();
        checkoutExpiryTimer.Stop();
        updateCheckTimer.Stop();
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        Application.Current.Deactivated -= CouponReminder_Deactivated;
        LocaleManager.Changed -= LocaleManager_Changed;
        SystemParameters.StaticPropertyChanged -= SystemParameters_Changed;
        tray.Dispose();
        if (BuildConfiguration.Current.AnyTLSOnly) Dispatcher.BeginInvoke(Close);
    }

    private void TelemetryAcknowledge_Click(object sender, RoutedEventArgs e) => CompleteTelemetryOnboarding();

    private async void CompleteTelemetryOnboarding()
    {
        var owner = authSession;
        // The disabled button also guards against a second submission while one is in flight.
        if (owner is null ||
            pendingTelemetryDisclosure is null ||
            !TelemetryAcknowledgeButton.IsEnabled) return;
        var version = pendingTelemetryDisclosure.Version;
        TelemetryAcknowledgeButton.IsEnabled = false;
        TelemetryErrorText.Visibility = Visibility.Collapsed;
        try
        {
            await WithAuthenticatedAsync(async session =>
            {
                await controlPlane.AcknowledgeTrafficTelemetryAsync(session, version);
                return version;
            });
            // Drop the result if the user, device or disclosure changed during the call.
            if (authSession?.UserId != owner.UserId ||
                authSession?.DeviceId != owner.DeviceId ||
                pendingTelemetryDisclosure?.Version != version)
            {
                return;
            }
            pendingTelemetryDisclosure = null;
            TelemetryPanel.Visibility = Visibility.Collapsed;
            // The hidden control must actually leave input/accessibility range
            // before permission is considered complete.
            await Dispatcher.Yield(DispatcherPriority.Render);
            // The session is checked again because it may have changed during the yield.
            if (authSession?.UserId == owner.UserId && authSession?.DeviceId == owner.DeviceId)
            {
                await BeginConnectAsync(userInitiated: true);
            }
        }
        catch (Exception exception)
        {
            TelemetryErrorText.Text = FriendlyError(exception);
            TelemetryErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Re-enabled on every path, including the early returns.
            TelemetryAcknowledgeButton.IsEnabled = true;
        }
    }
}
