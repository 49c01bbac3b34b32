/*
 * Drives the plan purchase flow on the Plans tab: picking a period and plan, creating or reusing a
 * checkout order, opening the payment link, polling the order, and syncing the subscription once
 * it is paid. Every async step captures the signed-in session as owner and checks OwnsAccount
 * after each await, so results that arrive after a sign-out or account switch are dropped. The
 * flags purchaseRunning and checkingPayment keep purchase, resume and refresh from overlapping.
 * activePaymentOrder and paymentSyncPending decide what RenderPayment shows. The checkout attempt
 * saved through sessions links a pending order to its fingerprint and payment method across calls.
 */
using System.Diagnostics;
using Torvero.App.Models;
using Torvero.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Torvero.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Buys the selected plan at the currently loaded quote. It only proceeds when nothing else is
    /// running, no payment is being shown, and the quote was made for this plan while it is still
    /// selected. A missing session or stale remote data throws before the try block, so that error
    /// reaches the caller instead of the catch below.
    /// </summary>
    private async Task PurchasePlanAsync(PlanOffer selected)
    {
        if (purchaseRunning || checkingPayment || loadingCheckoutOptions || activePaymentOrder is not null)
            return;
        // checkoutQuote holds four values, and only the first (coupon code) and fourth (quoted
        // amount) are used here.
        if (checkoutQuote is not (var code, _, _, var amount)
            || quotedPlanId != selected.Id || viewModel.Plans.Selected?.Id != selected.Id)
            return;
        // An expired wallet quote is reloaded instead of being bought, and the user has to start
        // the purchase again.
        if (checkoutWalletExpiry is { } quoteExpiry && quoteExpiry <= DateTimeOffset.UtcNow)
        {
            await LoadCheckoutOptionsAsync();
            return;
        }
        var owner = authSession ?? throw new InvalidOperationException("AuthRequired");
        if (remoteDataState != RemoteDataState.Fresh)
            throw new InvalidOperationException("ControlPlaneUnavailable");
        var paymentMethod = checkoutMethod;
        CheckoutWalletPopup.IsOpen = CheckoutCodePopup.IsOpen = false;
        // This is set before rendering so the UI shows the busy state and other handlers return
        // early.
        purchaseRunning = true;
        RenderEntitlement();
        try
        {
            // The checkout fingerprint is a SHA-256 hash of user, device, plan and quote code, and
            // BeginCheckout issues the attempt's idempotency key for it, so repeating a purchase
            // with the same four values sends the same key. The NUL separator keeps fields from
            // running together, so "ab","c" and "a","bc" hash differently.
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(string.Join("\0", owner.UserId, owner.DeviceId, selected.Id, code))));
            var attempt = sessions.BeginCheckout(owner, fingerprint);
            string? pendingId;
            // A saved attempt that already has an order means this purchase was started before.
            // That order is fetched and shown rather than creating a second one.
            if ((pendingId = attempt.OrderId) is { } paymentOrderId)
            {
                var pending = await WithAuthenticatedAsync(session => controlPlane.CheckoutOrderAsync(session, paymentOrderId));
                if (OwnsAccount(owner)) await UpdatePaymentAsync(owner, pending);
                return;
            }
            // The order carries the quoted coupon code ("" for none) and the attempt's key.
            var order = await WithAuthenticatedAsync(session =>
                controlPlane.CreateCheckoutOrderAsync(session, selected.Id, code, attempt.IdempotencyKey));
            if (!OwnsAccount(owner)) return;
            // The server's order has to match the plan and the quoted price. For example, a quote
            // of 1990 with a pending order at 2490 clears the attempt and raises
            // OrderPriceChanged.
            if (order.PlanId != selected.Id || (order.Status is "pending" && order.PriceFen != amount))
            {
                sessions.ClearCheckoutAttempt(owner);
                throw new InvalidOperationException("OrderPriceChanged");
            }
            // Only a pending order is remembered, together with its method, because
            // ResumePayment_Click later needs both to reopen payment.
            if (order.Status is "pending")
                sessions.SaveCheckoutAttempt(owner, attempt with { OrderId = order.Id, Method = paymentMethod });
            else sessions.ClearCheckoutAttempt(owner);
            MainNavigation.SelectedItem = PlansTab;
            await UpdatePaymentAsync(owner, order);
            if (order.Status is "pending" && OwnsAccount(owner)) await PayAndMonitorAsync(owner, order, paymentMethod);
        }
        catch (OperationCanceledException) when (!OwnsAccount(owner)) { }
        catch (Exception ex)
        {
            if (OwnsAccount(owner))
            {
                ShowError(ex);
                // A price mismatch forces a fresh quote, so the next attempt uses the server's
                // current price.
                if (ex.Message == "OrderPriceChanged")
                {
                    forceCheckoutQuote = true;
                    await LoadCheckoutOptionsAsync();
                }
            }
        }
        finally
        {
            purchaseRunning = false;
            RenderEntitlement();
            RenderPayment();
        }
    }

    /// <summary>
    /// True while the same user on the same device is still signed in and the window is not
    /// exiting. The async flows call this after each await before touching shared state.
    /// </summary>
    private bool OwnsAccount(AuthSession owner)
        => !exitRequested && authSession?.UserId == owner.UserId && authSession?.DeviceId == owner.DeviceId;

    /// <summary>
    /// An account load is current while its owner is still signed in (no owner: still signed out)
    /// and no newer connection intent began, e.g. false after a sign-out or an account switch.
    /// </summary>
    private bool IsCurrentAccountRequest(AuthSession? owner, long intent)
        => (owner is null ? !exitRequested && authSession is null : OwnsAccount(owner))
            && intent == Volatile.Read(ref connectionIntentGeneration);

    /// <summary>
    /// Requests the payment link, opens it in the default browser, and then reads the order again
    /// to confirm that plan and price are unchanged before polling starts.
    /// </summary>
    private async Task PayAndMonitorAsync(AuthSession owner, OrderView order, string method)
    {
        var paymentUri = await WithAuthenticatedAsync(session =>
        {
            // This check runs inside the callback, so a switched account never issues the pay
            // request, and PurchasePlanAsync drops the resulting cancellation.
            if (!OwnsAccount(owner)) throw new OperationCanceledException();
            return controlPlane.PayCheckoutOrderAsync(session, order.Id, method);
        });
        if (!OwnsAccount(owner)) return;
        if (paymentUri is not null)
            Process.Start(new ProcessStartInfo(paymentUri.AbsoluteUri) { UseShellExecute = true });
        var current = await WithAuthenticatedAsync(session => controlPlane.CheckoutOrderAsync(session, order.Id));
        if (!OwnsAccount(owner)) return;
        if (current.PlanId != order.PlanId || current.PriceFen != order.PriceFen)
            throw new InvalidOperationException("OrderPriceChanged");
        await UpdatePaymentAsync(owner, current);
        if (OwnsAccount(owner) && current.Status is "pending")
            _ = MonitorPaymentAsync(owner, current, ++paymentMonitorRevision);
    }

    /// <summary>
    /// Polls the order every 2 seconds for at most 59 rounds, about two minutes. It stops when a
    /// newer monitor starts, the account changes, or the shown order is no longer this pending one.
    /// Errors are only logged, because nothing awaits this task.
    /// </summary>
    private async Task MonitorPaymentAsync(AuthSession owner, OrderView pending, long revision)
    {
        try
        {
            for (var i = 0; i < 59; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                if (revision != paymentMonitorRevision || !OwnsAccount(owner)
                    || activePaymentOrder?.Id != pending.Id || activePaymentOrder.Status != "pending") return;
                // While a purchase or manual refresh is in progress, the monitor skips that round
                // instead of racing it.
                if (purchaseRunning || checkingPayment) continue;
                var current = await WithAuthenticatedAsync(session =>
                {
                    if (!OwnsAccount(owner)) throw new OperationCanceledException();
                    return controlPlane.CheckoutOrderAsync(session, pending.Id);
                });
                // The same conditions are checked again, because the account or shown order may
                // have changed during the request.
                if (revision != paymentMonitorRevision || !OwnsAccount(owner)
                    || activePaymentOrder?.Id != pending.Id || activePaymentOrder.Status != "pending") return;
                if (current.PlanId != pending.PlanId || current.PriceFen != pending.PriceFen)
                    throw new InvalidOperationException("OrderPriceChanged");
                // A final status is handed to UpdatePaymentAsync, which may sync the subscription.
                // A pending result just waits for the next round.
                if (current.Status is not "pending")
                {
                    await UpdatePaymentAsync(owner, current);
                    return;
                }
            }
        }
        catch (Exception ex) { DiagnosticLog.Write("checkout.monitor", ex); }
    }

    private async void RefreshPayment_Click(object sender, RoutedEventArgs e)
        => await RefreshPaymentAsync(showError: true);

    /// <summary>
    /// Refreshes payment state either from the known order or from the account's order list.
    /// showError decides whether a failure is shown to the user or only logged.
    /// </summary>
    private async Task RefreshPaymentAsync(bool showError = false)
    {
        var owner = authSession;
        if (owner is null || purchaseRunning || checkingPayment) return;
        checkingPayment = true;
        RenderPayment();
        RenderEntitlement();
        try
        {
            string? paymentId;
            // The shown order is preferred, then the order saved with the checkout attempt. The
            // list is read only when neither exists.
            if ((paymentId = activePaymentOrder?.Id ?? sessions.ReadCheckoutAttempt(owner)?.OrderId) is { } id)
            {
                // A paid order whose subscription is already synced needs no request. The finally
                // block still clears the busy flag.
                if (activePaymentOrder is { Status: "paid" } && !paymentSyncPending) return;
                var order = await WithAuthenticatedAsync(session => controlPlane.CheckoutOrderAsync(session, id));
                if (OwnsAccount(owner)) await UpdatePaymentAsync(owner, order);
                return;
            }
            var orders = await WithAuthenticatedAsync(controlPlane.OrdersAsync);
            if (!OwnsAccount(owner)) return;
            var previous = recentPaymentOrder;
            // The newest order by CreatedAt becomes the recent order, or null when the list is
            // empty.
            recentPaymentOrder = orders.OrderByDescending(item => item.CreatedAt).FirstOrDefault();
            // The plan is synced only when the paid order is new, changed status, or a previous
            // sync has not finished, so repeated refreshes do not reload usage.
            if (recentPaymentOrder is { Status: "paid" } paid && (previous?.Id != paid.Id
                || previous.Status != paid.Status || paymentSyncPending))
                await SyncPaidPlanAsync(owner);
            RenderPayment();
        }
        catch (Exception ex)
        {
            if (showError && OwnsAccount(owner)) ShowError(ex);
            else DiagnosticLog.Write("checkout.status", ex);
        }
        finally
        {
            checkingPayment = false;
            RenderPayment();
            RenderEntitlement();
        }
    }

    /// <summary>
    /// Reopens payment for the shown pending order using the method saved when it was created. The
    /// order is read again first so a changed price is caught before paying.
    /// </summary>
    private async void ResumePayment_Click(object sender, RoutedEventArgs e)
    {
        if (authSession is not { } owner || activePaymentOrder is not { Status: "pending" } visible
            || purchaseRunning || checkingPayment) return;
        purchaseRunning = true;
        RenderPayment();
        try
        {
            var attempt = sessions.ReadCheckoutAttempt(owner);
            // Without a saved attempt for this exact order, or with a method other than the two
            // accepted ones, there is nothing to resume.
            if (attempt?.OrderId != visible.Id || attempt.Method is not ("alipay" or "wxpay"))
                throw new InvalidOperationException("OrderUnavailable");
            var current = await WithAuthenticatedAsync(session => controlPlane.CheckoutOrderAsync(session, visible.Id));
            if (!OwnsAccount(owner)) return;
            if (current.PlanId != visible.PlanId || current.PriceFen != visible.PriceFen)
                throw new InvalidOperationException("OrderPriceChanged");
            await UpdatePaymentAsync(owner, current);
            if (current.Status is "pending")
                await PayAndMonitorAsync(owner, current, attempt.Method);
        }
        catch (Exception ex)
        {
            if (OwnsAccount(owner)) ShowError(ex);
        }
        finally
        {
            purchaseRunning = false;
            RenderEntitlement();
            RenderPayment();
        }
    }

    private void DismissPayment_Click(object sender, RoutedEventArgs e)
    {
        // Dismissing is blocked while the order can still change or the paid plan has not synced.
        // Otherwise promotion and coupon state go back to defaults and a new quote is loaded.
        if (activePaymentOrder?.Status is "pending" || paymentSyncPending) return;
        activePaymentOrder = null;
        checkoutPromotion = CheckoutPromotion.Automatic;
        checkoutCouponCode = "";
        forceCheckoutQuote = false;
        RenderPayment();
        _ = LoadCheckoutOptionsAsync();
    }

    /// <summary>
    /// Makes an order the shown and recent payment, updates the account's order list, and starts a
    /// subscription sync when a paid status is new.
    /// </summary>
    private async Task UpdatePaymentAsync(AuthSession owner, OrderView order)
    {
        if (!OwnsAccount(owner)) return;
        // For example, an order shown as pending and then returned as paid sets syncPaid. The same
        // paid order returned again does not, unless an earlier sync is still pending.
        var syncPaid = order.Status is "paid" && (activePaymentOrder?.Id != order.Id || activePaymentOrder?.Status != "paid" || paymentSyncPending);
        activePaymentOrder = recentPaymentOrder = order;
        // A finished order ends the saved attempt, so the next purchase builds a new one.
        if (order.Status is not "pending" && sessions.ReadCheckoutAttempt(owner)?.OrderId == order.Id)
            sessions.ClearCheckoutAttempt(owner);
        if (syncPaid) paymentSyncPending = true;
        else if (order.Status is not "paid") paymentSyncPending = false;
        // The updated order is moved to the front and any older copy with the same Id is removed.
        viewModel.Account.ReplaceOrders([order, .. viewModel.Account.Orders.Where(item => item.Id != order.Id)]);
        RenderEntitlement();
        RenderPayment();
        if (syncPaid) await SyncPaidPlanAsync(owner);
    }

    /// <summary>
    /// Reloads entitlement and subscription after a payment. On failure paymentSyncPending stays
    /// true, which keeps the refresh button visible so the user can retry.
    /// </summary>
    private async Task SyncPaidPlanAsync(AuthSession owner)
    {
        paymentSyncPending = true;
        RenderPayment();
        try
        {
            var (entitlement, subscription, _, _, _) = await WithAuthenticatedAsync(session => controlPlane.UsageAsync(session, includeDetails: false));
            if (!OwnsAccount(owner)) return;
            this.entitlement = entitlement;
            this.subscription = subscription;
            paymentSyncPending = false;
            RenderEntitlement();
        }
        catch (Exception ex) { DiagnosticLog.Write("checkout.subscription-sync", ex); }
        finally { RenderPayment(); }
    }

    /// <summary>
    /// Shows either the payment result panel (signed in with an active order) or the checkout panel
    /// (a plan selected). The recent-payment row appears only when neither payment panel is shown.
    /// </summary>
    private void RenderPayment()
    {
        var order = activePaymentOrder;
        var signedIn = authSession is not null;
        var showPayment = signedIn && order is not null;
        PaymentResultPanel.Visibility = showPayment ? Visibility.Visible : Visibility.Collapsed;
        CheckoutPanel.Visibility = showPayment || viewModel.Plans.Selected is null ? Visibility.Collapsed : Visibility.Visible;
        RecentPaymentRow.Visibility = signedIn && !showPayment && recentPaymentOrder is not null ? Visibility.Visible : Visibility.Collapsed;
        RecentPaymentText.Text = recentPaymentOrder is null ? "" : L("RecentPayment", LocalizedText.Status(recentPaymentOrder.Status));
        UpdateSubscriptionLayout();
        if (!showPayment || order is null) return;
        var paid = order.Status is "paid";
        var pending = order.Status is "pending";
        PaymentResultTitle.Text = paid ? L("PaymentSuccessTitle") : pending ? L("PaymentPendingTitle")
            : LocalizedText.Status(order.Status);
        PaymentStatusIcon.Text = paid ? "\uE73E" : pending ? "\uE823" : "\uE946";
        var paymentBrush = paid ? "CheckoutSavingsBrush" : pending ? "PrimaryBrush" : "MutedBrush";
        PaymentStatusIcon.SetResourceReference(TextBlock.ForegroundProperty, paymentBrush);
        PaymentResultTitle.SetResourceReference(TextBlock.ForegroundProperty, paymentBrush);
        PaymentResultPanel.SetResourceReference(Border.BorderBrushProperty, paid ? paymentBrush : pending ? "PrimarySoftBrush" : "CardBorderBrush");
        // The stored amount is in hundredths. For example, 1990 is shown as ¥19.90.
        PaymentResultAmount.Text = $"¥{order.PriceFen / 100m:F2}";
        PaymentAmountLabel.Text = L(paid ? "CheckoutPaidLabel" : "CheckoutPayableLabel");
        PaymentResultPlan.Text = viewModel.Plans.Items.FirstOrDefault(item => item.Id == order.PlanId)?.CompactLabel ?? order.PlanId;
        PaymentResultNote.Text = L(paymentSyncPending ? "PaymentSyncPending" : paid ? "PaymentConfirmed" : pending ? "PaymentWaiting" : "PaymentFinished");
        var busy = checkingPayment || purchaseRunning;
        // All three buttons are disabled while any payment request is running, which matches the
        // early returns in their handlers.
        ResumePaymentButton.IsEnabled = DismissPaymentButton.IsEnabled = RefreshPaymentButton.IsEnabled = !busy;
        RefreshPaymentButton.Visibility = pending || paymentSyncPending ? Visibility.Visible : Visibility.Collapsed;
        ResumePaymentButton.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        DismissPaymentButton.Visibility = !pending && !paymentSyncPending ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PlanLayout_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateSubscriptionLayout();

    /// <summary>
    /// Switches between a side-by-side layout and a stacked layout. Below 580 pixels of width, the
    /// checkout column collapses and the panels move to row 1 of column 0.
    /// </summary>
    private void UpdateSubscriptionLayout()
    {
        // The named panels may not be set yet when a size change arrives, so the method returns
        // until they are.
        if (CheckoutPanel is null || PaymentResultPanel is null) return;
        var compact = SubscriptionLayout.ActualWidth < 580;
        var hasPlans = viewModel.Plans.Selected is not null;
        CheckoutColumn.Width = new GridLength(compact ? 0 : 282);
        CheckoutGapColumn.Width = new GridLength(compact ? 0 : 18);
        DockPanel.SetDock(PlanSummaryText, compact ? Dock.Bottom : Dock.Right);
        PlanSummaryText.Margin = compact ? new Thickness(0, 6, 0, 0) : new Thickness(12, 0, 0, 0);
        Grid.SetColumn(CheckoutPanel, compact ? 0 : 2);
        Grid.SetRow(CheckoutPanel, compact ? 1 : 0);
        Grid.SetColumn(PaymentResultPanel, compact || !hasPlans ? 0 : 2);
        // Without any plans, the payment panel spans all three columns of row 0.
        Grid.SetColumnSpan(PaymentResultPanel, hasPlans ? 1 : 3);
        Grid.SetRow(PaymentResultPanel, compact && hasPlans ? 1 : 0);
        CheckoutPanel.Margin = PaymentResultPanel.Margin = compact && hasPlans ? new Thickness(0, 16, 0, 0) : new Thickness(0);
    }

    /// <summary>
    /// Switches the billing period named by the button's Tag. It tries to keep the same quota in
    /// the new period, and when no plan matches, preferredPlanId becomes null so ApplyPlanPeriod
    /// picks the default.
    /// </summary>
    private void PlanPeriod_Click(object sender, RoutedEventArgs e)
    {
        if (purchaseRunning || checkingPayment || sender is not FrameworkElement { Tag: int period }
            || viewModel.Plans.Selected?.DurationMonths == period) return;
        var current = viewModel.Plans.Selected;
        preferredPlanId = current is null ? null : viewModel.Plans.Items.FirstOrDefault(plan =>
            plan.DurationMonths == period && plan.QuotaBytes == current.QuotaBytes)?.Id;
        ApplyPlanPeriod(period);
    }

    /// <summary>
    /// Builds the period buttons, filters the plan list to one period, and picks a plan. A
    /// requested period that is not offered is ignored.
    /// </summary>
    private void ApplyPlanPeriod(int? requested)
    {
        var currentPlan = viewModel.Plans.Items.FirstOrDefault(plan => plan.Id == subscription?.PlanId);
        var periods = viewModel.Plans.Items.Select(plan => plan.DurationMonths).Distinct().Order().ToArray();
        selectedPeriod = requested is { } chosen && periods.Contains(chosen) ? chosen : null;
        // The fallback order is: requested period, the current subscription's period, 1 month if
        // offered, then the shortest period. For example, periods {3, 12} with no subscription
        // give 3. With no plans at all the result is 0.
        var effectivePeriod = selectedPeriod ?? currentPlan?.DurationMonths ?? (periods.Contains(1) ? 1 : periods.FirstOrDefault());
        PlanPeriods.ItemsSource = periods.Select(months => new
        {
            Key = months,
            Value = PlanOffer.FormatPeriod(months),
            Status = months == effectivePeriod ? "Selected" : ""
        }).ToArray();
        // The default view's filter hides other periods in the bound list, while visible repeats
        // the same test for the selection below.
        CollectionViewSource.GetDefaultView(viewModel.Plans.Items).Filter = item =>
            item is PlanOffer plan && plan.DurationMonths == effectivePeriod;
        var visible = viewModel.Plans.Items.Where(plan => plan.DurationMonths == effectivePeriod).ToArray();
        // The preferred plan wins, then the subscribed plan, then the first plan of the period.
        var selected = visible.FirstOrDefault(plan => plan.Id == preferredPlanId)
            ?? visible.FirstOrDefault(plan => plan.Id == currentPlan?.Id)
            ?? visible.FirstOrDefault();
        RenderPlanSelection(selected);
    }

    private void PlanChoice_Click(object sender, RoutedEventArgs e)
    {
        // The reference check rejects a clicked item that is no longer in the current plan list.
        if (purchaseRunning || checkingPayment || sender is not FrameworkElement { DataContext: PlanOffer plan }
            || ReferenceEquals(viewModel.Plans.Selected, plan) || !viewModel.Plans.Items.Any(item => ReferenceEquals(item, plan))) return;
        preferredPlanId = plan.Id;
        // The clicked plan's period is recorded so that reapplying the period keeps this plan.
        selectedPeriod = plan.DurationMonths;
        RenderPlanSelection(plan);
    }

    private void RenderPlanSelection(PlanOffer? next)
    {
        var previous = viewModel.Plans.Selected;
        CheckoutWalletPopup.IsOpen = CheckoutCodePopup.IsOpen = false;
        viewModel.Plans.Selected = next;
        RenderEntitlement();
        RenderPayment();
        // The quote is reloaded only for a real change while the Plans tab is showing. Wallet
        // coupons are priced per plan, so the new plan's coupons are read again.
        if (!Equals(previous, next) && MainNavigation.SelectedItem == PlansTab)
            _ = LoadCheckoutOptionsAsync(refreshWallet: true);
    }

    /// <summary>
    /// Toggles the wallet popup and closes the coupon-code popup, so at most one of them is open.
    /// </summary>
    private void CheckoutWallet_Click(object sender, RoutedEventArgs e)
    {
        CheckoutCodePopup.IsOpen = false;
        CheckoutWalletPopup.IsOpen = !CheckoutWalletPopup.IsOpen;
        RenderCheckout();
    }
}
