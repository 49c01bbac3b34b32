using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private async Task LoadCheckoutOptionsAsync(bool refreshWallet)
    {
        // The captured owner and plan let IsCheckoutCurrent discard results once the session or
        // selected plan has changed during an await.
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
                    var coupons = await WithAuthenticatedAsync(c => c.ListCouponsAsync());
                    if (IsCheckoutCurrent(owner, plan))
                    {
                        // Sorted by smallest remaining balance, then earliest expiry, then code,
                        // so Automatic picks the smallest coupon.
                        checkoutCoupons = coupons
                            .Where(coupon => coupon.remainingFen > 0)
                            .OrderBy(coupon => coupon.remainingFen)
                            .ThenBy(coupon => coupon.expiresAt)
                            .ThenBy(coupon => coupon.code, StringComparer.Ordinal)
                            .ToArray();
                    }
                }
                catch (Exception exception) when (IsCheckoutCurrent(owner, plan))
                {
                    // Do not invent "no coupons" when only the optional coupon
                    // list cannot be read.
                    checkoutWalletFailed = true;
                    DiagnosticLog.Write("checkout.wallet", exception);
                }
            }
            if (!IsCheckoutCurrent(owner, plan)) return;
            // Coupons which expired while the dialog was open are dropped
            // before a coupon is chosen for the quote.
            var now = DateTimeOffset.UtcNow;
            checkoutCoupons = checkoutCoupons.Where(coupon => coupon.expiresAt > now).ToArray();
            var selectedCoupon = checkoutPromotion switch
            {
                CheckoutPromotion.Automatic => checkoutCoupons.FirstOrDefault(),
                CheckoutPromotion.Wallet => checkoutCoupons.FirstOrDefault(c => c.code == checkoutWalletCode),
                _ => default
            };
            var code = checkoutPromotion == CheckoutPromotion.Code ? checkoutCouponCode : selectedCoupon.code ?? "";
            // An empty code that is not forced skips the server quote and charges the list price.
            var quote = code.Length == 0 && !forceCheckoutQuote
                ? (string.Empty, plan.PriceFen, 0L, plan.PriceFen)
                : await WithAuthenticatedAsync(c => c.QuoteOrderAsync(plan.Id, code));
            if (!IsCheckoutCurrent(owner, plan)) return;
            // The chosen coupon expired while the quote was awaited, so the load restarts without
            // refetching the wallet.
            if (selectedCoupon.code is not null && selectedCoupon.expiresAt <= DateTimeOffset.UtcNow)
            {
                _ = LoadCheckoutOptionsAsync(false);
                return;
            }
            checkoutQuote = quote;
            quotedPlanId = plan.Id;
            if (selectedCoupon.code is not null)
            {
                checkoutWalletExpiry = selectedCoupon.expiresAt;
                // Clamped to between 1 ms and int.MaxValue ms, so an expiry that has already
                // passed fires almost at once and a distant one stays in range.
                checkoutExpiryTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(
                    (selectedCoupon.expiresAt - DateTimeOffset.UtcNow).TotalMilliseconds,
                    1, int.MaxValue));
                checkoutExpiryTimer.Start();
            }
        }
        catch (Exception exception)
        {
            if (IsCheckoutCurrent(owner, plan)) CheckoutStatusText.Text = FriendlyError(exception);
        }
        finally
        {
            // Only the current load clears the loading flag, so a stale completion cannot end a
            // newer load's busy state.
            if (IsCheckoutCurrent(owner, plan))
            {
                loadingCheckoutOptions = false;
                RenderCheckout();
            }
        }
    }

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
            await WithAuthenticatedAsync(api => api.AcknowledgeTelemetryDisclosureAsync(version));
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
