/*
 * Nested helper classes that carry the window, the session or revision captured when an operation
 * starts, and the controls a dialog or menu needs, so async callbacks and event handlers can reach
 * them later. Most scopes re-check after an await that the result still applies, through
 * OwnsAccount, a checkout revision counter, dialog visibility or a cancellation token, and drop
 * stale results instead of showing them. Their loader methods throw OperationCanceledException
 * when the account has changed, so no request goes out for a different account. EmailChangeFlow
 * runs a two-step send-then-verify exchange guarded by a Busy flag, and TrayMenuScope holds the
 * tray menu items and refreshes them each time the menu opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Net.Mail;
using System.ComponentModel;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;
using Forms = System.Windows.Forms;

namespace Torvero.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The account-card dialog of ShowAccountCard: saveCard saves the shown card
    /// (SaveAccountCardImageAsync), owner is the account the card is issued for.
    /// </summary>
    private sealed class AccountCardDialog
    {
        public MainWindow window = null!;
        public Action<BitmapSource> saveCard = null!;
        public BrandDialog dialog = null!;
        public PasswordBox field = null!;
        public Button generate = null!;
        public Image image = null!;
        public AuthSession owner = null!;

        /// <summary>
        /// Returns false in every case. The card is saved only once an image has been rendered,
        /// because GenerateCardAsync clears the image while a request is in flight.
        /// </summary>
        internal bool Confirm()
        {
            if (image.Source is BitmapSource source)
                saveCard(source);
            return false;
        }

        internal async Task GenerateCardAsync(string proof)
        {
            // A disabled Generate button means a request is already running, so this check
            // together with the disable below stops overlapping requests.
            if (proof.Length == 0 || !generate.IsEnabled)
                return;
            generate.IsEnabled = false;
            dialog.ConfirmButton.IsEnabled = false;
            // Clearing the old image keeps Confirm from saving a card from an earlier attempt
            // while the new one loads.
            image.Source = null;
            try
            {
                var qr = await window.WithAuthenticatedAsync(session => window.controlPlane.IssueAccountQrAsync(session, proof));
                // The result is applied only if the dialog is still open and the signed-in user
                // and device still match the owner. Otherwise it is dropped, and the confirm
                // button stays disabled.
                if (
                    dialog.IsVisible
                    && window.authSession?.UserId == owner.UserId
                    && window.authSession?.DeviceId == owner.DeviceId
                )
                {
                    window.sessions.RememberAccountNumber(owner, qr.AccountNumber);
                    image.Source = AccountCardImage.Render(
                        qr,
                        proof,
                        L("ProductName"),
                        L("AccountIdLabel", ""),
                        L("Password")
                    );
                    // The password box is emptied once the card is drawn, and the entry controls
                    // are hidden because the card is finished.
                    field.Clear();
                    generate.Visibility = field.Visibility = Visibility.Collapsed;
                    dialog.ConfirmButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are shown only while the dialog is open. The controls are shown again so
                // the user can retry with a fresh password.
                if (dialog.IsVisible)
                {
                    field.Clear();
                    generate.Visibility = field.Visibility = Visibility.Visible;
                    dialog.ShowError(FriendlyError(ex));
                }
            }
            finally
            {
                // Generate is re-enabled on every path, including success, where it stays
                // collapsed.
                generate.IsEnabled = true;
            }
        }
    }

    private sealed class PurchaseScope
    {
        public MainWindow window;
        public AuthSession owner;
        public PlanOffer selected;

        internal bool IsOwner()
        {
            return window.OwnsAccount(owner);
        }
    }

    private sealed class OrderScope
    {
        public string pendingId;
        public string code;
        public SessionStore.CheckoutAttempt attempt;
        public PurchaseScope purchase;

        internal Task<OrderView> FetchPendingOrder(AuthSession session)
        {
            // Re-reads an order that already exists by its pending id instead of creating a new
            // one.
            return purchase.window.controlPlane.CheckoutOrderAsync(session, pendingId);
        }

        internal Task<OrderView> CreateOrder(AuthSession session)
        {
            // The attempt's IdempotencyKey goes with the request, so repeating this create for the
            // same attempt reuses one key.
            return purchase.window.controlPlane.CreateCheckoutOrderAsync(
                session,
                purchase.selected.Id,
                code,
                attempt.IdempotencyKey
            );
        }
    }

    private sealed class CouponScope
    {
        public long revision;
        public MainWindow window;
        public AuthSession owner;
        public PlanOffer plan;

        internal bool IsCurrent()
        {
            // Current only if no newer checkout revision has started, the account is unchanged and
            // the same plan is still selected.
            if (revision == window.checkoutRevision && window.OwnsAccount(owner))
                return window.viewModel.Plans.Selected?.Id == plan.Id;
            return false;
        }

        internal Task<IReadOnlyList<(string Code, long DiscountFen, DateTimeOffset ExpiresAt)>> LoadCoupons(
            AuthSession session
        )
        {
            // An account switch becomes a cancellation instead of a coupon request made with the
            // new session for the old plan.
            if (!window.OwnsAccount(owner))
                throw new OperationCanceledException();
            return window.controlPlane.CheckoutCouponsAsync(session, plan.Id);
        }

        internal bool IsApplicable((string Code, long DiscountFen, DateTimeOffset ExpiresAt) coupon)
        {
            // The discount must be non-negative and strictly below the price. For a price of 3000
            // fen, a discount of 3000 is rejected and 2999 is accepted.
            if (coupon.DiscountFen >= 0)
                return coupon.DiscountFen < plan.PriceFen;
            return false;
        }

        internal bool IsSelected((string Code, long DiscountFen, DateTimeOffset ExpiresAt) coupon)
        {
            // Exact, case-sensitive match against the code currently applied to checkout.
            return coupon.Code == window.checkoutCouponCode;
        }
    }

    private sealed class QuoteScope
    {
        public DateTimeOffset now;
        public string code;
        public CouponScope coupons;

        internal bool IsUnexpired((string Code, long DiscountFen, DateTimeOffset ExpiresAt) coupon)
        {
            // Strictly later than the captured instant, so a coupon that expires exactly at now
            // counts as expired. Every coupon is compared against the same now.
            return coupon.ExpiresAt > now;
        }

        internal Task<(
            string CouponCode,
            long OriginalFen,
            long DiscountFen,
            long PayableFen
        )> LoadQuote(AuthSession session)
        {
            if (!coupons.window.OwnsAccount(coupons.owner))
                throw new OperationCanceledException();
            // Takes the owner and plan from the coupon scope, so a quote and its coupon list
            // always refer to the same plan.
            return coupons.window.controlPlane.CheckoutQuoteAsync(session, coupons.plan.Id, code);
        }
    }

    private sealed class DraftQuoteScope
    {
        public long revision;
        public MainWindow window;
        public AuthSession owner;
        public PlanOffer plan;
        public string code;

        internal bool IsCurrent()
        {
            // Uses its own counter, checkoutDraftRevision, and also requires the code popup to be
            // open, so a quote arriving after the popup closes is ignored.
            if (
                revision == window.checkoutDraftRevision
                && window.OwnsAccount(owner)
                && window.viewModel.Plans.Selected?.Id == plan.Id
            )
                return window.CheckoutCodePopup.IsOpen;
            return false;
        }

        internal Task<(
            string CouponCode,
            long OriginalFen,
            long DiscountFen,
            long PayableFen
        )> LoadQuote(AuthSession session)
        {
            if (!window.OwnsAccount(owner))
                throw new OperationCanceledException();
            return window.controlPlane.CheckoutQuoteAsync(session, plan.Id, code);
        }
    }

    private sealed class SupportScope
    {
        public CancellationToken token;
        public AuthSession owner;
        public MainWindow window;
        public Action callback;

        internal bool IsCurrent()
        {
            // Once the token is cancelled, this scope stops updating the UI.
            if (token.IsCancellationRequested)
                return false;
            // A scope started while signed out stays current only while nobody is signed in, and
            // one started with an owner only while that account is still active.
            return owner != null ? window.OwnsAccount(owner) : window.authSession == null;
        }

        internal void ShowUnavailable()
        {
            if (!IsCurrent())
                return;
            window.CloseSupport();
            // The retry status replaces the offline banner, so the banner is hidden here.
            window.SupportStatus.Visibility = window.SupportRetryButton.Visibility = Visibility.Visible;
            window.SupportOfflineBanner.Visibility = Visibility.Collapsed;
            window.SupportStatusText.Text = L("SupportUnavailable");
        }

        internal Task<
            (Uri Page, Uri BaseUri, Dictionary<string, string> Values)
        > OpenSession(AuthSession current)
        {
            // Requests the session with the caller's current session, but only after confirming
            // the captured owner still holds the account.
            if (!window.OwnsAccount(owner))
                throw new OperationCanceledException();
            return window.controlPlane.SupportSessionAsync(current);
        }

        internal bool IsViewing()
        {
            return window.MainNavigation.SelectedItem == window.OnlineSupportTab && window.IsActive;
        }

        internal void SetOffline(bool offline)
        {
            if (IsCurrent())
                window.SupportOfflineBanner.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void SetUnread(int unread)
        {
            if (IsCurrent())
            {
                // Any positive count shows the badge. Zero or a negative count clears it.
                window.supportUnread = unread > 0;
                window.RenderSupportBadge();
            }
        }

        internal void QueueLeaveSupport()
        {
            // Dispatcher.BeginInvoke queues the work onto the UI thread, so this can be called
            // from other threads.
            window.Dispatcher.BeginInvoke(new Action(LeaveSupport));
        }

        internal void LeaveSupport()
        {
            // Moves away only if the user is still on the support tab, and then shows the account
            // overview.
            if (IsCurrent() && window.MainNavigation.SelectedItem == window.OnlineSupportTab)
            {
                window.MainNavigation.SelectedItem = window.AccountTab;
                window.ShowAccountOverview();
            }
        }

        internal void QueueShowUnavailable()
        {
            window.Dispatcher.BeginInvoke(new Action(ShowUnavailable));
        }
    }

    private sealed class ConnectScope
    {
        public long generation;
        public MainWindow window;

        internal Task Connect()
        {
            // Reuses the connection generation captured when the scope was built.
            return window.ConnectAsync(generation, true, false);
        }
    }

    private sealed class DeviationScope
    {
        public double average;

        internal double Deviation(long value)
        {
            // Absolute distance from the mean. With average 10.5 and value 8, the result is 2.5.
            return Math.Abs(value - average);
        }
    }

    /// <summary>
    /// The e-mail change dialog's steps (ChangeEmail_Click builds its controls): send a code to the
    /// new address, verify it, then save the address the code went to.
    /// </summary>
    private sealed partial class EmailChangeFlow
    {
        internal void UpdateControls()
        {
            // An empty ChallengeId means no code has been sent yet. The email box is editable only
            // in that state.
            var challenged = ChallengeId.Length > 0;
            // While busy, every input is disabled so the request in flight cannot be changed.
            Email.IsEnabled = !Busy && !challenged;
            Code.IsEnabled = Resend.IsEnabled = Edit.IsEnabled = Dialog.ConfirmButton.IsEnabled = !Busy;
            Hint.Visibility = Code.Visibility = Resend.Visibility = Edit.Visibility =
                challenged ? Visibility.Visible : Visibility.Collapsed;
            // The same button sends the code first and confirms it afterwards.
            Dialog.ConfirmButton.Content = L(challenged ? "Confirm" : "SendCode");
        }

        internal async Task SubmitAsync(bool sendAgain = false)
        {
            if (Busy)
                return;
            // Owner is the user id the dialog was opened for. A sign-out or account switch stops
            // the change.
            if (Host.authSession == null || Host.authSession.UserId != Owner)
            {
                Dialog.ShowError(L("ErrorAuth"));
                return;
            }
            // The address is trimmed and lowercased before validation, so the check and the
            // request use the same string.
            var address = Email.Text.Trim().ToLowerInvariant();
            // sendAgain forces a new code request even after a challenge exists, which is the
            // Resend path.
            var verifying = ChallengeId.Length > 0 && !sendAgain;
            var entered = Code.Text.Trim();
            if (
                !verifying
                && (
                    !MailAddress.TryCreate(address, out var parsed)
                    || parsed.Address != address
                    || !address.Contains('@')
                )
            )
            {
                Dialog.ShowError(L("EmailInvalid"));
                return;
            }
            // The code must be 4 ASCII digits in development builds and 6 otherwise. An inner
            // space, as in "12 34", fails the digit test.
            if (
                verifying
                && (
                    entered.Length != (BuildConfiguration.Current.DevelopmentFeatures ? 4 : 6)
                    || entered.Any(c => c < '0' || c > '9')
                )
            )
            {
                Dialog.ShowError(L("ErrorCode"));
                return;
            }
            Busy = true;
            UpdateControls();
            Dialog.HideError();
            try
            {
                if (!verifying)
                {
                    var challenge = await Host.controlPlane.RequestEmailChangeAsync(Host.authSession, address);
                    // The session can change during the await, so ownership is checked again
                    // before the challenge is stored.
                    if (Host.authSession == null || Host.authSession.UserId != Owner)
                        throw new InvalidOperationException("AuthRequired");
                    // Storing ChallengeId switches the UI to the verify step. ChallengedEmail
                    // keeps the address the code went to, and that address is saved on success.
                    ChallengeId = challenge.Challenge;
                    ChallengedEmail = address;
                    Email.Text = address;
                    Code.Text = "";
                }
                else
                {
                    await Host.controlPlane.VerifyEmailChangeAsync(Host.authSession, ChallengeId, entered);
                    if (Host.authSession == null || Host.authSession.UserId != Owner)
                        throw new InvalidOperationException("AuthRequired");
                    // The record copy carries the new email, which is then persisted and shown in
                    // the account subtitle.
                    Host.authSession = Host.authSession with { Email = ChallengedEmail };
                    Host.sessions.Save(Host.authSession, true);
                    Host.viewModel.Account.Subtitle = Host.AccountIdentity(Host.authSession);
                    // Busy must be cleared before DialogResult is set, because Dialog_Closing
                    // cancels any close while busy.
                    Busy = false;
                    // Setting DialogResult closes the dialog.
                    Dialog.DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                // Known server messages map to specific localized texts, and anything else goes
                // through FriendlyError.
                Dialog.ShowError(
                    ex.Message switch
                    {
                        "InvalidEmail" => L("EmailInvalid"),
                        "InvalidCode" => L("ErrorCode"),
                        "Conflict" => L("ErrorAccountExists"),
                        _ => FriendlyError(ex)
                    }
                );
            }
            finally
            {
                // Busy is cleared and the controls refreshed on every path, including after a
                // successful close.
                Busy = false;
                UpdateControls();
            }
        }

        internal bool ConfirmStep()
        {
            // SubmitAsync is started without awaiting it and catches its own errors. Returning
            // false leaves closing to the DialogResult set on success.
            SubmitAsync(sendAgain: false);
            return false;
        }

        internal async void Resend_Click(object _, RoutedEventArgs __)
        {
            await SubmitAsync(sendAgain: true);
        }

        internal void Edit_Click(object _, RoutedEventArgs __)
        {
            // Returns to the first step so the address can be edited. This is ignored while a
            // request is running.
            if (!Busy)
            {
                ChallengeId = "";
                Code.Text = "";
                Dialog.HideError();
                UpdateControls();
                Email.Focus();
            }
        }

        internal void Dialog_Closing(object _, CancelEventArgs args)
        {
            // Closing is blocked while a request runs, so it can finish and clear Busy.
            if (Busy)
                args.Cancel = true;
        }
    }

    private sealed class TrayMenuScope
    {
        public MainWindow window;
        public Forms.ContextMenuStrip menu;
        public Forms.ToolStripMenuItem disconnect;
        public Forms.ToolStripMenuItem reconnect;
        public Forms.ToolStripMenuItem speeds;
        public Forms.ToolStripMenuItem startup;
        public Forms.ToolStripMenuItem copyProxy;
        public (Forms.ToolStripMenuItem Item, string Mode)[] modes;

        internal Forms.ToolStripMenuItem AddItem(string key, EventHandler handler)
        {
            // The item's Name is set to the localization key, so items can be found by key.
            var item = new Forms.ToolStripMenuItem(L(key), null, handler)
            {
                Name = key
            };
            menu.Items.Add(item);
            return item;
        }

        internal void Open_Click(object _, EventArgs __)
        {
            window.RestoreWindow();
        }

        internal async void Disconnect_Click(object _, EventArgs __)
        {
            // Disconnects only when the current state calls for it.
            if (ConnectionStateMachine.RequiresDisconnect(window.state.Current))
                await window.DisconnectAsync();
        }

        internal void AutoReconnect_Click(object _, EventArgs __)
        {
            try
            {
                var settings = window.routingSettings.Read();
                // The auto-reconnect flag is flipped in the saved routing settings, and a read or
                // save failure is reported through ShowError.
                window.routingSettings.Save(
                    settings with
                    {
                        AutoReconnect = !settings.AutoReconnect
                    }
                );
            }
            catch (Exception ex)
            {
                window.ShowError(ex, false);
            }
        }

        internal void ShowRates_Click(object _, EventArgs __)
        {
            UiPreferencesStore.Update(
                value =>
                    value with
                    {
                        TrayShowRates = !value.TrayShowRates
                    }
            );
            // The tray is refreshed so the rate display follows the new preference at once.
            window.UpdateTray();
        }

        internal void Startup_Click(object _, EventArgs __)
        {
            window.ToggleWindowsStartup();
        }

        internal void CopyProxy_Click(object _, EventArgs __)
        {
            // Copying is allowed only while connected in system-proxy mode with a valid port.
            if (window.activeConnectionMode != "systemProxy" || window.state.Current != ConnectionState.Connected)
                return;
            if (window.activeProxyPort is not (>= 1 and <= 65535))
                return;
            try
            {
                var proxy = $"http://127.0.0.1:{window.activeProxyPort}";
                System.Windows.Clipboard.SetText($"$env:HTTP_PROXY = '{proxy}'\r\n$env:HTTPS_PROXY = '{proxy}'");
            }
            catch (Exception ex)
            {
                // Clipboard errors are reported instead of being thrown out of the menu handler.
                window.ShowError(ex, false);
            }
        }

        internal void ExportDiagnostics_Click(object _, EventArgs __)
        {
            window.RestoreWindow();
            window.ExportDiagnostics_Click(window, new RoutedEventArgs());
        }

        internal void Support_Click(object _, EventArgs __)
        {
            window.OpenTrayAccountSection("support");
        }

        internal void Network_Click(object _, EventArgs __)
        {
            window.OpenTrayAccountSection("network");
        }

        internal void Exit_Click(object _, EventArgs __)
        {
            // The window is shown and set to normal state before Close is called.
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Close();
        }

        internal void Menu_Opening(object _, CancelEventArgs e)
        {
            // Settings are read again each time the menu opens, so check marks match the saved
            // state.
            var settings = window.routingSettings.Read();
            disconnect.Enabled = ConnectionStateMachine.RequiresDisconnect(window.state.Current);
            foreach (var (item, mode) in modes)
            {
                // tun and systemProxy are compared with ConnectionMode, and every other mode with
                // Mode.
                var connectionMode = mode == "tun" || mode == "systemProxy";
                item.Checked = mode == (connectionMode ? settings.ConnectionMode : settings.Mode);
                // Connection modes can change only while Idle. Every mode also needs
                // CanChangeHomeMode.
                item.Enabled = window.CanChangeHomeMode && (!connectionMode || window.state.Current == ConnectionState.Idle);
            }
            reconnect.Checked = settings.AutoReconnect;
            speeds.Checked = UiPreferencesStore.Current.TrayShowRates;
            startup.Checked = WindowsStartupEnabled();
            // Matches the guard in CopyProxy_Click, so the item is enabled exactly when copying
            // would proceed.
            copyProxy.Enabled =
                window.state.Current == ConnectionState.Connected
                && window.activeConnectionMode == "systemProxy"
                && window.activeProxyPort is >= 1 and <= 65535;
        }

        internal void Settings_Click(object _, EventArgs __)
        {
            window.RestoreWindow();
        }

        internal void Appearance_Click(object _, EventArgs __)
        {
            window.OpenTrayAccountSection("appearance");
        }
    }
}
