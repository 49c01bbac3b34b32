/*
 * Account, support and update actions for the main window, all driven from button and selection
 * handlers. Most server actions follow one pattern: return early without a session, call
 * controlPlane, reload the account with LoadAccountAsync(true), then reselect or re-enable
 * controls, and route any exception to ShowError. Input is gathered through modal BrandDialog
 * prompts whose ConfirmValidator keeps the dialog open until the input passes. Update checks share
 * state fields (availableRelease, updateForPrompt, announcedUpdateVersion, updateDownloading,
 * updateCancellation) between CheckUpdatesAsync, PromptForUpdateAsync, OpenUpdateAsync and
 * CancelUpdate_Click.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private void RenderUsageDetails(IReadOnlyList<DailyUsageView> daily, IReadOnlyList<DeviceUsageView> devices)
    {
        // The rows are sorted by the Day text with ordinal comparison, so the trend follows
        // character order regardless of the current culture.
        dailyUsage = daily.OrderBy(item => item.Day, StringComparer.Ordinal).ToArray();
        RenderUsageTrend();
        // Negative byte counts are clamped to zero before summing. For example, upload 300 and
        // download −50 count as 300.
        var deviceTotals = devices
            .Select(item => new
            {
                item.Name,
                Bytes = Math.Max(0d, (double)item.UploadBytes) + Math.Max(0d, (double)item.DownloadBytes)
            })
            .ToArray();
        // The grand total is the base for each device's share. Devices of 300 and 700 bytes give a
        // total of 1000 and shares of 0.3 and 0.7. An empty list gives a total of 0, so every
        // share falls back to 0 rather than dividing by zero.
        var total = deviceTotals.Sum(item => item.Bytes);
        UsageDeviceEmpty.Visibility = deviceTotals.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UsageDeviceRows.ItemsSource = deviceTotals
            .Select(item => new
            {
                item.Name,
                Bytes = FormatBytes(item.Bytes >= long.MaxValue ? long.MaxValue : (long)item.Bytes),
                Share = total > 0d ? item.Bytes / total : 0d
            })
            .ToArray();
    }

    private bool ConfirmDialog(string title, string message, bool destructive = false)
    {
        // Returns BrandDialog.Confirm's result with localized Confirm and Cancel labels. The
        // destructive flag is passed straight through for risky actions such as revoking sessions
        // or deleting the account.
        return BrandDialog.Confirm(this, title, message, L("Confirm"), L("Cancel"), destructive);
    }

    private string? PromptForName(string current)
    {
        // Device names are capped at 32 characters by the text box itself. Focus and SelectAll run
        // before the modal dialog opens, so typing replaces the current name.
        var box = new TextBox { Text = current, Height = 46, MaxLength = 32 };
        AutomationProperties.SetAutomationId(box, "PromptTextBox");
        var dialog = new BrandDialog(this, L("RenameDeviceTitle"), L("DeviceNamePrompt"), L("Save"), L("Cancel"), false, 440);
        dialog.BodyPanel.Children.Add(box);
        // The validator keeps the dialog open and shows the prompt text as an error while the box
        // is empty or whitespace.
        dialog.ConfirmValidator = () =>
        {
            if (!string.IsNullOrWhiteSpace(box.Text))
            {
                return true;
            }
            dialog.ShowError(L("DeviceNamePrompt"));
            return false;
        };
        box.Focus();
        box.SelectAll();
        // Returns null on cancel. On save it returns the trimmed text, so leading and trailing
        // spaces never reach the caller.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(box.Text))
        {
            return null;
        }
        return box.Text.Trim();
    }

    /// <summary>
    /// Returns null only when the dialog is cancelled; otherwise it returns the trimmed text. With
    /// allowEmpty set, that text can be "".
    /// </summary>
    private string? PromptForText(string prompt, string current = "", bool allowEmpty = false, bool multiline = false)
    {
        // The 4000-character cap matches the reply limit checked in SendTicketReply_Click.
        // Multiline mode accepts Enter, wraps, and uses a taller box and a wider dialog (560
        // instead of 480).
        var box = new TextBox
        {
            Text = current,
            MaxLength = 4000,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 132 : 46,
            VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
        };
        AutomationProperties.SetAutomationId(box, "PromptTextBox");
        var dialog = new BrandDialog(this, L("ProductName"), prompt, L("Confirm"), L("Cancel"), false, multiline ? 560 : 480);
        dialog.BodyPanel.Children.Add(box);
        dialog.ConfirmValidator = () =>
        {
            if (allowEmpty || !string.IsNullOrWhiteSpace(box.Text))
            {
                return true;
            }
            dialog.ShowError(prompt);
            return false;
        };
        box.Focus();
        // Only single-line input is preselected; multiline text keeps the caret without a
        // selection.
        if (!multiline)
        {
            box.SelectAll();
        }
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        return box.Text.Trim();
    }

    private (string Current, string Next)? PromptForPasswordChange()
    {
        // Three password boxes are stacked under their labels. Only the current password and the
        // new one are returned; the confirmation box is used only by the validator.
        var current = new PasswordBox { Height = 46, Margin = new Thickness(0, 6, 0, 12) };
        var next = new PasswordBox { Height = 46, Margin = new Thickness(0, 6, 0, 12) };
        var confirmation = new PasswordBox { Height = 46, Margin = new Thickness(0, 6, 0, 0) };
        AutomationProperties.SetAutomationId(current, "CurrentPasswordBox");
        AutomationProperties.SetAutomationId(next, "NewPasswordBox");
        AutomationProperties.SetAutomationId(confirmation, "ConfirmPasswordBox");
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = L("CurrentPassword") });
        panel.Children.Add(current);
        panel.Children.Add(new TextBlock { Text = L("NewPassword") });
        panel.Children.Add(next);
        panel.Children.Add(new TextBlock { Text = L("ConfirmPassword") });
        panel.Children.Add(confirmation);
        var dialog = new BrandDialog(this, L("ChangePassword"), "", L("Confirm"), L("Cancel"), false, 480);
        dialog.BodyPanel.Children.Add(panel);
        dialog.ConfirmValidator = () =>
        {
            // The current password must be non-empty, and PasswordPolicy must accept the new
            // password together with its confirmation. The error text tells the two cases apart:
            // an empty current password shows the credentials error, and anything else shows the
            // password-rules error.
            if (current.Password.Length > 0 && PasswordPolicy.IsValidNewPassword(next.Password, confirmation.Password))
            {
                return true;
            }
            dialog.ShowError(L(current.Password.Length == 0 ? "ErrorInvalidCredentials" : "ErrorInvalidPassword"));
            return false;
        };
        current.Focus();
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        // The passwords are returned untrimmed, exactly as typed.
        return (current.Password, next.Password);
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null)
        {
            return;
        }
        var change = PromptForPasswordChange();
        if (change == null)
        {
            return;
        }
        try
        {
            // After the server accepts the change, the stored generated password for this user is
            // forgotten and the device login is remembered again with false before the account
            // reloads. If the server call throws, none of these local steps run.
            await controlPlane.ChangePasswordAsync(authSession, change.Value.Current, change.Value.Next);
            sessions.ForgetGeneratedPassword(authSession.UserId);
            sessions.RememberDeviceLogin(authSession, false);
            ShowMessage(L("PasswordChanged"), false);
            await LoadAccountAsync(true);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void MarkNotificationRead_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null || NotificationList.SelectedItem is not NotificationView notification)
        {
            return;
        }
        try
        {
            await controlPlane.ReadNotificationAsync(authSession, notification.Id);
            await LoadAccountAsync(true);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private void NotificationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Mark-read is enabled only for a selected notification that is still unread.
        MarkReadButton.IsEnabled = NotificationList.SelectedItem is NotificationView notification && !notification.Read;
    }

    private void OrderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRefundEligibility();
    }

    private void UpdateRefundEligibility()
    {
        var order = OrderList.SelectedItem as OrderView;
        // A refund can be requested only for a "paid" order that has no refund in "pending",
        // "processing" or "approved" state. For example, an order whose only refund is "rejected"
        // can be refunded again, while one with a "processing" refund cannot.
        RefundButton.IsEnabled = order?.Status == "paid" &&
            !viewModel.Account.Refunds.Any(item => item.OrderId == order.Id &&
                item.Status is "pending" or "processing" or "approved");
    }

    /// <summary>
    /// For orders, refunds, notifications and tickets, either the empty text or the list is shown,
    /// never both. Button states are then recomputed, because reloading the lists can change the
    /// selection.
    /// </summary>
    private void UpdateAccountEmptyStates()
    {
        OrderEmptyText.Visibility = viewModel.Account.Orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OrderList.Visibility = viewModel.Account.Orders.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RefundEmptyText.Visibility = viewModel.Account.Refunds.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefundList.Visibility = viewModel.Account.Refunds.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        NotificationEmptyText.Visibility = viewModel.Account.Notifications.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NotificationList.Visibility = viewModel.Account.Notifications.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        TicketEmptyText.Visibility = viewModel.Account.Tickets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TicketList.Visibility = viewModel.Account.Tickets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        MarkReadButton.IsEnabled = NotificationList.SelectedItem is NotificationView notification && !notification.Read;
        UpdateRefundEligibility();
    }

    private async void TicketList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (authSession == null || TicketList.SelectedItem is not TicketView ticket)
        {
            TicketConversationPanel.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            var account = viewModel.Account;
            var messages = await controlPlane.TicketMessagesAsync(authSession, ticket.Id);
            // The title, button label and panel are updated only after the messages load, and only
            // while that ticket is still selected. On failure the panel keeps its previous state.
            if ((TicketList.SelectedItem as TicketView)?.Id != ticket.Id) return;
            // The loaded messages are written into the account captured before the await, not into
            // whatever viewModel.Account holds at that point.
            account.ReplaceTicketMessages(messages);
            TicketConversationTitle.Text = ticket.Subject;
            // The button offers Reopen for a "closed" ticket and Close for any other status.
            TicketStatusButton.Content = L(ticket.Status == "closed" ? "ReopenTicket" : "CloseTicket");
            TicketConversationPanel.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void SendTicketReply_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null || TicketList.SelectedItem is not TicketView ticket)
        {
            return;
        }
        // The reply is trimmed before the 1–4000 length check, so a reply of only spaces counts as
        // empty and is rejected without calling the server.
        var reply = TicketReplyBox.Text.Trim();
        if (reply.Length is < 1 or > 4000)
        {
            ShowMessage(L("InvalidTicketReply"), true);
            return;
        }
        try
        {
            // The send button stays disabled until the finally block, which blocks double sends
            // while the request and reload run.
            SendTicketReplyButton.IsEnabled = false;
            await controlPlane.ReplyTicketAsync(authSession, ticket.Id, reply);
            TicketReplyBox.Clear();
            await LoadAccountAsync(true);
            // The ticket is reselected by Id after the reload. This fires
            // TicketList_SelectionChanged, which loads the conversation again and so shows the new
            // reply.
            TicketList.SelectedItem = viewModel.Account.Tickets.FirstOrDefault(item => item.Id == ticket.Id);
            ShowMessage(L("OperationCompleted"), false);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
        finally
        {
            SendTicketReplyButton.IsEnabled = true;
        }
    }

    private async void TicketStatus_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null || TicketList.SelectedItem is not TicketView ticket)
        {
            return;
        }
        try
        {
            TicketStatusButton.IsEnabled = false;
            // The status toggles: "closed" becomes "open", and any other status becomes "closed".
            await controlPlane.UpdateTicketStatusAsync(authSession, ticket.Id, ticket.Status == "closed" ? "open" : "closed");
            await LoadAccountAsync(true);
            TicketList.SelectedItem = viewModel.Account.Tickets.FirstOrDefault(item => item.Id == ticket.Id);
            ShowMessage(L("OperationCompleted"), false);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
        finally
        {
            TicketStatusButton.IsEnabled = true;
        }
    }

    private async void RevokeSession_Click(object sender, RoutedEventArgs e)
    {
        // The session row comes from the clicked element's DataContext. The current session can
        // never be revoked from here.
        if (authSession == null || sender is not FrameworkElement { DataContext: SessionView session } || session.Current)
        {
            return;
        }
        if (!ConfirmDialog(L("ProductName"), L("RevokeSession"), true))
        {
            return;
        }
        try
        {
            await controlPlane.RevokeSessionAsync(authSession, session.Id);
            await LoadAccountAsync(true);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void RevokeAllSessions_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null || !ConfirmDialog(L("ProductName"), L("LogoutAllSessions"), true))
        {
            return;
        }
        try
        {
            // An active connection is torn down before the server call. If revoking then throws,
            // the disconnect has already happened but local sessions stay in place.
            if (ConnectionStateMachine.RequiresDisconnect(state.Current))
            {
                await DisconnectAsync();
            }
            await controlPlane.RevokeAllSessionsAsync(authSession);
            // After a successful revoke, automatic registration is disabled and local sessions are
            // cleared before the UI resets to the signed-out state.
            sessions.DisableAutomaticRegistration();
            sessions.Clear();
            ResetAccountUI();
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void CreateTicket_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null)
        {
            return;
        }
        // Two prompts run in order: a single-line subject, then a required multiline message.
        // Cancelling either one aborts without a server call.
        var subject = PromptForText(L("SupportTickets"));
        if (subject == null)
        {
            return;
        }
        var message = PromptForText(L("CreateTicket"), "", false, true);
        if (message == null)
        {
            return;
        }
        try
        {
            // Diagnostics are refreshed just before sending, so the ticket carries the current
            // values. The category is always "general".
            RefreshDiagnostics();
            await controlPlane.CreateTicketAsync(authSession, subject, "general", message, viewModel.Account.Diagnostics);
            await LoadAccountAsync(true);
            ShowMessage(L("OperationCompleted"), false);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void RequestRefund_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null)
        {
            return;
        }
        // RefundButton.IsEnabled acts as the eligibility check, because UpdateRefundEligibility
        // sets it from the order's status and its refunds.
        if (OrderList.SelectedItem is not OrderView order || !RefundButton.IsEnabled)
        {
            ShowMessage(L("SelectRefundableOrder"), true);
            return;
        }
        var reason = PromptForText(L("RequestRefund"), "", false, true);
        if (reason == null)
        {
            return;
        }
        try
        {
            // The reason comes from a required multiline prompt. The final argument is always "".
            await controlPlane.RequestRefundAsync(authSession, order.Id, reason, "");
            await LoadAccountAsync(true);
            ShowMessage(L("OperationCompleted"), false);
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void ChangeEmail_Click(object sender, RoutedEventArgs e)
    {
        // A single EmailChangeFlow instance holds the dialog's controls and challenge state for
        // one run of the dialog. Its ConfirmStep, Resend_Click, Edit_Click and Dialog_Closing
        // handlers are wired below and share that instance.
        var flow = new EmailChangeFlow { Host = this };
        if (authSession == null)
        {
            return;
        }
        // A disabled button means a dialog is already open; it is disabled while the modal dialog
        // runs and re-enabled in the finally block.
        if (!ChangeEmailButton.IsEnabled)
        {
            return;
        }
        flow.Owner = authSession.UserId;
        flow.Email = new TextBox { MaxLength = 254, Height = 46 };
        flow.Code = new TextBox { MaxLength = 6, Height = 46 };
        flow.Hint = new TextBlock
        {
            Text = L("EmailCodeSent"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10)
        };
        flow.Resend = new Button { Content = L("EmailResend"), Margin = new Thickness(0, 8, 0, 0) };
        flow.Edit = new Button { Content = L("EmailEdit"), Margin = new Thickness(0, 8, 0, 0) };
        // The title reads BindEmail when the session has no email yet and ChangeEmail otherwise.
        // The confirm button starts as SendCode.
        flow.Dialog = new BrandDialog(
            this,
            L(string.IsNullOrWhiteSpace(authSession.Email) ? "BindEmail" : "ChangeEmail"),
            L("Email"),
            L("SendCode"),
            L("Cancel"),
            false,
            500);
        AutomationProperties.SetAutomationId(flow.Email, "EmailChangeAddress");
        AutomationProperties.SetAutomationId(flow.Code, "EmailChangeCode");
        AutomationProperties.SetAutomationId(flow.Resend, "EmailChangeResend");
        AutomationProperties.SetAutomationId(flow.Edit, "EmailChangeEdit");
        foreach (UIElement element in new UIElement[] { flow.Email, flow.Hint, flow.Code, flow.Resend, flow.Edit })
        {
            flow.Dialog.BodyPanel.Children.Add(element);
        }
        // Each run starts with no challenge and not busy.
        flow.ChallengeId = "";
        flow.ChallengedEmail = "";
        flow.Busy = false;
        flow.Dialog.ConfirmValidator = flow.ConfirmStep;
        flow.Resend.Click += flow.Resend_Click;
        flow.Edit.Click += flow.Edit_Click;
        flow.Dialog.Closing += flow.Dialog_Closing;
        ChangeEmailButton.IsEnabled = false;
        try
        {
            flow.UpdateControls();
            // The dialog is modal, so everything up to its close runs synchronously. Success is
            // reported only when the dialog closes with a true result.
            if (flow.Dialog.ShowDialog() == true)
            {
                ShowMessage(L("OperationCompleted"), false);
            }
        }
        finally
        {
            ChangeEmailButton.IsEnabled = true;
        }
        await Task.CompletedTask;
    }

    private sealed partial class EmailChangeFlow
    {
        /// <summary>
        /// Fields are public so the dialog's handlers can read and update them; the non-null fields
        /// are filled in by ChangeEmail_Click before the dialog is shown.
        /// </summary>
        public MainWindow Host = null!;
        public string Owner = "";
        public TextBox Email = null!;
        public TextBox Code = null!;
        public TextBlock Hint = null!;
        public Button Resend = null!;
        public Button Edit = null!;
        public BrandDialog Dialog = null!;
        public string ChallengeId = "";
        public string ChallengedEmail = "";
        public bool Busy;
    }

    private async void ExportAccountData_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null)
        {
            return;
        }
        try
        {
            // The export is fetched before the save dialog opens, so cancelling the dialog
            // discards data already downloaded. A chosen file that already exists is overwritten.
            var data = await controlPlane.ExportDataAsync(authSession);
            var dialog = new SaveFileDialog
            {
                Filter = L("JsonFilter"),
                FileName = "alrania-account-data.json"
            };
            if (dialog.ShowDialog(this) == true)
            {
                await File.WriteAllTextAsync(dialog.FileName, data);
            }
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        if (authSession == null || !ConfirmDialog(L("ProductName"), L("DeleteAccount"), true))
        {
            return;
        }
        try
        {
            // Same order as revoking all sessions: disconnect, request deletion, stop
            // registration, and clear sessions. The stored credentials are also deleted before the
            // UI resets.
            if (ConnectionStateMachine.RequiresDisconnect(state.Current))
            {
                await DisconnectAsync();
            }
            await controlPlane.RequestDeletionAsync(authSession);
            sessions.DisableAutomaticRegistration();
            sessions.Clear();
            credentials.Delete();
            ResetAccountUI();
        }
        catch (Exception exception)
        {
            ShowError(exception, false);
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckUpdatesAsync(false);
    }

    private async Task CheckUpdatesAsync(bool quiet)
    {
        // No check runs unless BuildConfiguration.Current.AnyTLSOnly is set, or while a download,
        // another check or exit is in progress.
        if (!BuildConfiguration.Current.AnyTLSOnly || updateDownloading || checkingUpdates || exitRequested)
        {
            return;
        }
        // Quiet checks are throttled to one network call per 60000 ms of TickCount64. A check at
        // tick 10,000 sets the next allowed time to 70,000; a quiet call at 40,000 only retries
        // the prompt.
        var now = Environment.TickCount64;
        if (quiet && now < nextAutomaticUpdateCheck)
        {
            await PromptForUpdateAsync();
            return;
        }
        nextAutomaticUpdateCheck = now + 60000L;
        updateForPrompt = null;
        checkingUpdates = true;
        try
        {
            // A pending local release is verified first and becomes availableRelease. A failed
            // verification is only logged.
            var pending = OnlineUpdater.Pending();
            if (pending != null)
            {
                try
                {
                    await OnlineUpdater.VerifyAsync(pending, BuildConfiguration.Current.DevelopmentFeatures, default);
                    availableRelease = pending;
                }
                catch (Exception exception)
                {
                    DiagnosticLog.Write("update.pending", exception);
                }
            }
            // The server result then replaces availableRelease, even when it is null. The pending
            // release survives only if this call throws, in which case the catch block still shows
            // it.
            var release = await controlPlane.UpdateAsync();
            availableRelease = release;
            UpdatePanel.Visibility = availableRelease == null ? Visibility.Collapsed : Visibility.Visible;
            UpdateText.Text = availableRelease == null ? "" : L("UpdateAvailableFormat", availableRelease.Version, availableRelease.Notes);
            // Quiet checks hand the release to PromptForUpdateAsync. A manual check that finds one
            // records its version as announced, so a later quiet check does not prompt for it
            // again.
            if (quiet)
            {
                updateForPrompt = release;
            }
            else if (release == null)
            {
                ShowMessage(L("UpdateCurrent"), false);
            }
            else
            {
                announcedUpdateVersion = release.Version;
            }
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("update.check", exception);
            if (availableRelease != null)
            {
                UpdatePanel.Visibility = Visibility.Visible;
                UpdateText.Text = L("UpdateAvailableFormat", availableRelease.Version, availableRelease.Notes);
            }
            if (!quiet)
            {
                ShowMessage(L("UpdateCheckFailed"), true);
            }
        }
        finally
        {
            checkingUpdates = false;
        }
        if (quiet)
        {
            await PromptForUpdateAsync();
        }
    }

    private async Task PromptForUpdateAsync()
    {
        // Prompts appear only after the initial load, while the window is active, and never during
        // exit or a download.
        if (!initialLoadComplete || !IsActive || exitRequested || updateDownloading)
        {
            return;
        }
        var release = updateForPrompt;
        if (release == null || announcedUpdateVersion == release.Version)
        {
            return;
        }
        // The version is marked announced before asking, so declining stops repeat prompts for
        // that version.
        announcedUpdateVersion = release.Version;
        if (BrandDialog.Confirm(this, L("DesktopUpdateSection"), L("UpdateAvailableFormat", release.Version, release.Notes), L("UpdateNow"), L("Cancel"), false))
        {
            await OpenUpdateAsync(release);
        }
    }

    /// <summary>
    /// Fetches the release with onlineUpdater, which verifies the signed manifest and downloads
    /// from its DownloadUrl only, keeping the file when its SHA-256 matches; UpdateText shows the
    /// bytes received and Cancel (updateCancellation) stops it. The installer is then started and
    /// the window closes, so MainWindow_Closing disconnects before the setup replaces the client
    /// and starts the new one, e.g. Updates\1.4.2-Setup.exe.
    /// </summary>
    private async Task OpenUpdateAsync(ReleaseView? release)
    {
        // A null release, a running download or a pending exit makes this a no-op.
        if (release is null || updateDownloading || exitRequested) return;
        updateDownloading = true;
        // The same token source is stored in updateCancellation so CancelUpdate_Click can cancel
        // it. The field is cleared in the finally block, before the using declaration disposes the
        // source at method end.
        using var cancellation = updateCancellation = new CancellationTokenSource();
        UpdatePanel.Visibility = Visibility.Visible;
        UpdateText.Text = L("UpdateDownloading", release.Version, FormatBytes(0));
        try
        {
            // Progress posts to the UI thread; a report arriving after the end is dropped.
            var progress = new Progress<long>(received =>
            {
                if (updateDownloading) UpdateText.Text = L("UpdateDownloading", release.Version, FormatBytes(received));
            });
            var installer = await onlineUpdater.DownloadAsync(release, progress, cancellation.Token);
            // The installer is opened through the shell, and the returned process handle is
            // disposed at once; the window then closes.
            using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = true })) { }
            DiagnosticLog.Write("update.installer-started");
            Close();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            ShowMessage(L("StatusCancelled"), false);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("update.download", exception);
            ShowError(exception, false);
        }
        finally
        {
            updateCancellation = null;
            updateDownloading = false;
            // This text is restored on every exit path, including after Close() on success.
            UpdateText.Text = L("UpdateAvailableFormat", release.Version, release.Notes);
        }
    }

    private void CancelUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no download is running, because the field is null then.
        updateCancellation?.Cancel();
    }

    private async void OpenUpdate_Click(object sender, RoutedEventArgs e)
    {
        await OpenUpdateAsync(availableRelease);
    }
}
