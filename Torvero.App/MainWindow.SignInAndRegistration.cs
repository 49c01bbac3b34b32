/*
 * Handles the sign-in screen's account flows in the main window: QR login by camera or image file,
 * password login, registration and password reset by emailed code, and showing the account card.
 * Each handler first checks the shared authenticationRunning flag and authSession. It wraps its
 * remote call in SetAuthenticationBusy and reports failures through ShowError. Successful logins
 * go through CompleteAuthenticationAsync, which installs the session, shows the signed-in shell,
 * starts device-login enrollment in the background and then loads account data. SetAuthFlow resets
 * the QR scan, challengeId and password fields on every switch, so codes and typed passwords never
 * carry from one flow into another.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;
using Microsoft.Win32;

namespace Torvero.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs one camera scan at a time. qrCapture holds this scan's token source so ResetQrScan can
    /// cancel it, and so the checks after each await can tell whether this scan is still the
    /// current one.
    /// </summary>
    private async void QrCamera_Click(object sender, RoutedEventArgs e)
    {
        // A non-null qrCapture means a scan is already running. Scans are also refused during
        // another request or outside the QR flow.
        if (authenticationRunning || qrCapture is not null || currentAuthFlow != AuthFlow.Qr)
            return;
        using var scanCancellation = new CancellationTokenSource();
        // Publishing the source lets ResetQrScan cancel this scan from another handler. The using
        // disposes it only when the method ends, after the finally block has run.
        qrCapture = scanCancellation;
        HideAuthMessage();
        QrCameraButton.IsEnabled = false;
        QrCameraStatus.Text = L("QrCameraStarting");
        // Each scan gets its own WebView2, disposed when the method returns, so a new scan never
        // reuses a previous native surface.
        using var view = new Microsoft.Web.WebView2.Wpf.WebView2();
        QrCameraHost.Content = view;
        QrCameraHost.Visibility = Visibility.Visible;
        try
        {
            // Let WPF attach the WebView2 control before creating its native surface.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            // The callback passed to the scanner blanks the "starting" status text; the
            // cancellation token ties the scan to this click's source.
            var scannedCard = await DesktopWebView.ScanCameraAsync(view,
                () => QrCameraStatus.Text = string.Empty, scanCancellation.Token);
            // If the user rescanned, picked an image or left the QR flow while the camera ran,
            // qrCapture no longer refers to this source, or the flow changed. The result is then
            // dropped rather than shown.
            if (ReferenceEquals(qrCapture, scanCancellation) && currentAuthFlow == AuthFlow.Qr)
                ShowScannedAccount(scannedCard);
        }
        catch (OperationCanceledException) when (scanCancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A cancelled scan may end in exceptions other than OperationCanceledException. Those
            // are ignored too, so only real failures are logged and shown as camera unavailable.
            if (!scanCancellation.IsCancellationRequested)
            {
                DiagnosticLog.Write("account.qr-camera", ex);
                QrCameraStatus.Text = L("QrCameraUnavailable");
            }
        }
        finally
        {
            // Only remove the host content if it is still this scan's view, so a newer scan's view
            // is left in place.
            if (ReferenceEquals(QrCameraHost.Content, view))
            {
                QrCameraHost.Content = null;
                QrCameraHost.Visibility = Visibility.Collapsed;
            }
            // If ResetQrScan already cleared qrCapture, it also re-enabled the button. Doing it
            // again here could undo a newer scan's disabled state.
            if (ReferenceEquals(qrCapture, scanCancellation))
            {
                qrCapture = null;
                QrCameraButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Reads an account QR code from an image file instead of the camera. ResetQrScan first cancels
    /// any running camera scan and restores the source panel.
    /// </summary>
    private async void QrChooseImage_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || currentAuthFlow != AuthFlow.Qr) return;
        ResetQrScan();
        var picker = new OpenFileDialog { Title = L("QrChooseImage"),
            Filter = "PNG, JPEG, BMP|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
        if (picker.ShowDialog(this) != true) return;
        SetAuthenticationBusy(true);
        try
        {
            // The file is opened and decoded off the UI thread. A null result from
            // AccountCardImage.Read becomes an InvalidQRLoginCode error, shown by the catch like
            // any other failure.
            var card = await Task.Run(() =>
            {
                using var stream = File.OpenRead(picker.FileName);
                return AccountCardImage.Read(stream);
            }) ?? throw new InvalidOperationException("InvalidQRLoginCode");
            // The window may be exiting, or the user may have left the QR flow while decoding ran;
            // then the decoded card is discarded.
            if (exitRequested || currentAuthFlow != AuthFlow.Qr) return;
            ShowScannedAccount(card);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetAuthenticationBusy(false); }
    }

    /// <summary>
    /// Stores the card for QrConfirm_Click and swaps the source panel for a confirmation panel. The
    /// panel shows only the last four characters of the account number; an account number ending in
    /// 4821 is shown as 4821.
    /// </summary>
    private void ShowScannedAccount(AccountQrCode card)
    {
        scannedAccount = card;
        QrCameraStatus.Text = string.Empty;
        QrConfirmText.Text = L("QrConfirmAccount", card.AccountNumber[^4..]);
        QrConfirmPanel.Visibility = Visibility.Visible;
        QrSourcePanel.Visibility = Visibility.Collapsed;
    }

    private async void QrConfirm_Click(object sender, RoutedEventArgs e)
    {
        // The pattern match both rejects a null scannedAccount and captures it. A later
        // ResetQrScan during the await therefore cannot change the card used for this login.
        if (authenticationRunning || authSession is not null || scannedAccount is not { } card) return;
        HideAuthMessage();
        SetAuthenticationBusy(true);
        try
        {
            // The device key is looked up by account number and sent with the login. It is then
            // remembered against the returned session under the same account number.
            var publicKey = sessions.DevicePublicKey(card.AccountNumber);
            var session = await controlPlane.LoginWithQrAsync(card, publicKey);
            // If the window is exiting, or another login already set authSession while this
            // request ran, this session is not installed.
            if (exitRequested || authSession is not null) return;
            ResetQrScan();
            sessions.RememberDeviceKey(session, publicKey, card.AccountNumber);
            // Passing the card's code instead of a password makes CompleteAuthenticationAsync
            // enroll the device login with the QR code.
            await CompleteAuthenticationAsync(session, qrCode: card.Code);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetAuthenticationBusy(false); }
    }

    private void QrScanAgain_Click(object sender, RoutedEventArgs e)
    {
        HideAuthMessage();
        ResetQrScan();
    }

    /// <summary>
    /// Returns the QR panel to its first state. SetAuthFlow calls this on every flow change, so it
    /// has to cope with no scan and no card being present; the null-conditional Cancel covers the
    /// first.
    /// </summary>
    private void ResetQrScan()
    {
        // Cancelling ends the scan's await. Nulling qrCapture makes that scan's finally block skip
        // its own field and button cleanup.
        qrCapture?.Cancel();
        qrCapture = null;
        scannedAccount = null;
        QrCameraButton.IsEnabled = true;
        QrCameraStatus.Text = QrConfirmText.Text = string.Empty;
        QrConfirmPanel.Visibility = Visibility.Collapsed;
        QrSourcePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Does nothing without a session; the current session becomes the card's owner.
    /// </summary>
    private void SaveAccountCard_Click(object sender, RoutedEventArgs e)
    {
        if (authSession is { } session) ShowAccountCard(session);
    }

    private void ShowAccountCard(AuthSession owner, string? knownPassword = null)
    {
        // The owner captured before opening the card must still own every render.
        if (authSession?.UserId != owner.UserId || authSession?.DeviceId != owner.DeviceId)
            return;
        // With a stored or just-typed password, the field and the Generate button stay hidden and
        // the card is issued on load. Otherwise the user types one and presses Generate.
        var password = knownPassword ?? sessions.GeneratedPassword(owner.UserId);
        var dialog = new BrandDialog(this, L("AccountCardTitle"), L("AccountCardPrivate"),
            L("AccountCardSave"), L("Cancel"), false, 460);
        var field = new PasswordBox { Visibility = password is null ? Visibility.Visible
            : Visibility.Collapsed, MaxLength = 256 };
        var generate = new Button { Content = L("AccountCardGenerate"),
            Visibility = field.Visibility, Margin = new Thickness(0, 8, 0, 0) };
        var image = new Image { Stretch = Stretch.Uniform, MaxHeight = 340 };
        dialog.BodyPanel.Children.Add(field);
        dialog.BodyPanel.Children.Add(generate);
        dialog.BodyPanel.Children.Add(image);
        dialog.ConfirmButton.IsEnabled = false;
        // The password proves the user: the server issues the card's code for it
        // (IssueAccountQrAsync), and Confirm saves the shown card as a PNG through the picker.
        var card = new AccountCardDialog { window = this, dialog = dialog, field = field, generate = generate, image = image, owner = owner,
            saveCard = bitmap => _ = SaveAccountCardImageAsync(dialog, owner, bitmap) };
        // Generate sends whatever is typed in the field at click time; the known-password path
        // below generates once when the dialog loads.
        generate.Click += async (_, _) => await card.GenerateCardAsync(field.Password);
        if (password is not null) dialog.Loaded += async (_, _) => await card.GenerateCardAsync(password);
        dialog.ConfirmValidator = card.Confirm;
        // ShowDialog blocks until the dialog closes. The finally then drops the card image and
        // clears the typed password so neither stays in the controls.
        try { dialog.ShowDialog(); }
        finally { image.Source = null; field.Clear(); }
    }

    private async void PasswordLogin_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning) return;
        HideAuthMessage();
        SetAuthenticationBusy(true);
        // Yielding at Render priority lets the busy state paint before the login request starts.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            var password = LoginPasswordBox.Password;
            // The trimmed email box text, which in this flow may be an account id or an email,
            // keys both the device key and the login request.
            var publicKey = sessions.DevicePublicKey(EmailBox.Text.Trim());
            var session = await controlPlane.PasswordLoginAsync(
                EmailBox.Text.Trim(), password, publicKey);
            sessions.RememberDeviceKey(session, publicKey);
            var generatedPassword = sessions.GeneratedPassword(session.UserId);
            // A stored generated password is forgotten once the server accepts a different
            // password for the same user, since the stored one is no longer current.
            if (generatedPassword is not null && generatedPassword != password)
                sessions.ForgetGeneratedPassword(session.UserId);
            await CompleteAuthenticationAsync(session, password);
        }
        catch (InvalidOperationException error) when (error.Message == "PasswordSetupRequired")
        {
            // SetAuthFlow hides the auth message by default, so the error must be shown after the
            // switch to stay visible in the reset flow.
            SetAuthFlow(AuthFlow.Reset);
            ShowError(error);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally { SetAuthenticationBusy(false); }
    }

    /// <summary>
    /// Central busy toggle. authenticationRunning is what every handler checks first, and the
    /// controls below are disabled so no second request can start from the UI.
    /// </summary>
    private void SetAuthenticationBusy(bool busy)
    {
        authenticationRunning = busy;
        LoginPanel.IsEnabled = !busy;
        WelcomeRegistrationCloseButton.IsEnabled = WelcomeRegistrationSubmitButton.IsEnabled =
            WelcomeRegistrationLinks.IsEnabled = !busy;
        WelcomeRegistrationSubmitButton.SetResourceReference(ContentControl.ContentProperty,
            busy ? "WelcomeRegistrationInProgress" : "WelcomeRegistrationAction");
        if (!busy && WelcomeRegistrationPanel.Visibility == Visibility.Visible)
            WelcomeRegistrationSubmitButton.Focus();
        OneClickLoginButton.IsEnabled = AutomaticStartButton.IsEnabled = LoginButton.IsEnabled = !busy;
        // Once a session exists, the email box stays locked even after busy ends.
        EmailBox.IsEnabled = !busy && authSession is null;
        LoginPasswordBox.IsEnabled = !busy;
        LoginIdleContent.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        LoginBusyContent.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // Leaving the busy state refreshes the home coupon reminder. The call is not awaited.
        if (!busy) RefreshHomeCouponReminderAsync();
    }

    private void ShowLogin_Click(object sender, RoutedEventArgs e) => SetAuthFlow(AuthFlow.Login);
    private void ShowRegister_Click(object sender, RoutedEventArgs e) => SetAuthFlow(AuthFlow.Register);
    private void ShowReset_Click(object sender, RoutedEventArgs e) => SetAuthFlow(AuthFlow.Reset);

    /// <summary>
    /// First registration step: validates input, then asks the server to send a code to the email
    /// address.
    /// </summary>
    private async void RequestRegistrationCode_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || authSession is not null) return;
        SetAuthenticationBusy(true);
        HideAuthMessage();
        try
        {
            // Terms and passwords are checked before any request, so invalid input never triggers
            // a code being sent.
            if (TermsAcceptedBox.IsChecked != true)
                throw new InvalidOperationException("TermsRequired");
            ValidateMatchingPassword(RegisterPasswordBox.Password, RegisterConfirmBox.Password);
            (challengeId, _) = await controlPlane.RequestRegistrationChallengeAsync(EmailBox.Text.Trim());
            RegistrationCodePanel.Visibility = Visibility.Visible;
            RequestRegistrationCodeButton.Visibility = Visibility.Collapsed;
            ShowMessage(L("CodeSentMessage"));
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetAuthenticationBusy(false); }
    }

    private async void CompleteRegistration_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || authSession is not null) return;
        SetAuthenticationBusy(true);
        HideAuthMessage();
        try
        {
            // Without a challenge from the request step, or after a flow switch cleared it,
            // completion fails as an invalid verification code.
            if (challengeId is null)
                throw new InvalidOperationException("InvalidVerificationCode");
            ValidateMatchingPassword(RegisterPasswordBox.Password, RegisterConfirmBox.Password);
            var password = RegisterPasswordBox.Password;
            var publicKey = sessions.DevicePublicKey(EmailBox.Text.Trim());
            var registrationReferral = ReferralBox.Text.Trim();
            // RegistrationPromotion splits the referral text into a code and a promotion. When the
            // code is empty, the raw referral text is sent as the referral. Otherwise the referral
            // argument is empty and the code and promotion are sent.
            var (code, promotion) = RegistrationPromotion(registrationReferral);
            var session = await controlPlane.RegisterAsync(challengeId,
                RegistrationCodeBox.Text.Trim(), password, EmailBox.Text.Trim(), publicKey,
                code.Length == 0 ? registrationReferral : "",
                code, promotion);
            sessions.RememberDeviceKey(session, publicKey);
            // showAccountCard opens the account card with the new password after sign-in. Passing
            // the referral clears a matching pendingReferralCode so it is not processed again.
            await CompleteAuthenticationAsync(session, password, showAccountCard: true,
                registrationReferral: registrationReferral);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetAuthenticationBusy(false); }
    }

    /// <summary>
    /// First reset step; the returned challenge id is stored for CompleteReset_Click.
    /// </summary>
    private async void RequestResetCode_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || authSession is not null) return;
        SetAuthenticationBusy(true);
        HideAuthMessage();
        try
        {
            (challengeId, _) = await controlPlane.RequestPasswordResetChallengeAsync(EmailBox.Text.Trim());
            ResetCodePanel.Visibility = Visibility.Visible;
            RequestResetCodeButton.Visibility = Visibility.Collapsed;
            ShowMessage(L("CodeSentPrivate"));
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetAuthenticationBusy(false); }
    }

    /// <summary>
    /// Second reset step: checks the code and new password, signs in with the returned session, and
    /// resets the stored device-login state.
    /// </summary>
    private async void CompleteReset_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || authSession is not null) return;
        SetAuthenticationBusy(true);
        HideAuthMessage();
        try
        {
            if (challengeId is null)
                throw new InvalidOperationException("InvalidVerificationCode");
            ValidateMatchingPassword(ResetPasswordBox.Password, ResetConfirmBox.Password);
            var publicKey = sessions.DevicePublicKey(EmailBox.Text.Trim());
            var session = await controlPlane.ResetPasswordAsync(challengeId,
                ResetCodeBox.Text.Trim(), ResetPasswordBox.Password, EmailBox.Text.Trim(), publicKey);
            sessions.RememberDeviceKey(session, publicKey);
            // A stored generated password is stale after a reset. The device login is recorded
            // with false, which EnrollDeviceLoginAsync later changes to true only if enrollment
            // succeeds for this same session.
            sessions.ForgetGeneratedPassword(session.UserId);
            sessions.RememberDeviceLogin(session, false);
            await CompleteAuthenticationAsync(session, ResetPasswordBox.Password);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetAuthenticationBusy(false); }
    }

    /// <summary>
    /// Every successful login ends here. It installs the session and shows the signed-in UI before
    /// any remote refresh, so a refresh failure cannot undo the login.
    /// </summary>
    private async Task CompleteAuthenticationAsync(AuthSession session,
        string? password = null, string? qrCode = null,
        bool showAccountCard = false, string? registrationReferral = null)
    {
        // The session is saved and assigned to authSession before anything awaits. Later checks
        // against authSession, in enrollment and the account card, then see this login.
        sessions.Save(session, true);
        accountDetailsLoaded = false;
        authSession = session;
        // A referral just used during registration is dropped from pendingReferralCode, matched
        // case-insensitively, so ProcessPendingReferralAsync below does not submit it again.
        if (registrationReferral is not null &&
            string.Equals(registrationReferral, pendingReferralCode, StringComparison.OrdinalIgnoreCase))
            pendingReferralCode = null;
        CloseSupport();
        sessions.DisableAutomaticRegistration();
        sessions.RememberDeviceLogin(session);
        // Enrollment needs a password or QR code, so it is skipped when neither is given. Its task
        // is discarded, and it logs its own failures.
        if (password is not null || qrCode is not null)
            _ = EnrollDeviceLoginAsync(session, password, qrCode);
        nextAnnouncementFetch = default;
        // A login started from a connect request switches to the first navigation tab before
        // connecting below.
        if (pendingLoginAction == PendingLoginAction.Connect)
            MainNavigation.SelectedIndex = 0;
        RefreshHomeAnnouncementAsync();
        ClearPasswordFields();
        HideAuthMessage();
        RenderSignedInAccount(session);
        AccountLoadingPanel.Visibility = Visibility.Visible;
        ShowMessage(L("LoginSuccess"));
        if (showAccountCard)
            Dispatcher.BeginInvoke(() => ShowAccountCard(session, password));
        // Let WPF paint the signed-in shell before waiting for remote data.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            // AnyTLSOnly builds also load usage details when the usage tab is selected.
            await LoadAccountAsync(!BuildConfiguration.Current.AnyTLSOnly);
            if (BuildConfiguration.Current.AnyTLSOnly &&
                MainNavigation.SelectedItem == UsageTab) await LoadUsageDetailsAsync();
        }
        catch (Exception exception)
        {
            // Sign-in succeeded and its session is valid. Keep it authenticated
            // so a transient plan/device refresh failure cannot force a new login.
            DiagnosticLog.Write("account.login-refresh", exception);
            AccountLoadingPanel.Visibility = Visibility.Collapsed;
            remoteDataState = RemoteDataState.Stale;
            RenderEntitlement();
            if (BuildConfiguration.Current.AnyTLSOnly) ShowError(exception, true);
            else ShowMessage(L("ErrorControl"), true);
        }
        // The pending action is read and cleared before acting, so it runs at most once for this
        // login.
        var action = pendingLoginAction;
        pendingLoginAction = PendingLoginAction.None;
        if (action == PendingLoginAction.Connect) await BeginConnectAsync(true);
        if (pendingReferralCode is not null) await ProcessPendingReferralAsync();
        // AnyTLSOnly builds also load the account page when the account tab is selected and
        // OwnsAccount holds for the session.
        if (BuildConfiguration.Current.AnyTLSOnly &&
            MainNavigation.SelectedItem == AccountTab && OwnsAccount(session))
            LoadAccountPageAsync(false);
    }

    /// <summary>
    /// Switches the window to the signed-in layout: the email box shows and locks the session's
    /// email, the login panels hide, and navigation and logout become available.
    /// </summary>
    private void RenderSignedInAccount(AuthSession session)
    {
        viewModel.Account.Subtitle = AccountIdentity(session);
        EmailBox.Text = session.Email;
        EmailBox.IsEnabled = false;
        LoginPanel.Visibility = Visibility.Collapsed;
        WelcomeRegistrationPanel.Visibility = Visibility.Collapsed;
        MainNavigation.IsEnabled = true;
        LogoutButton.Visibility = Visibility.Visible;
        viewModel.Account.SignedIn = true;
    }

    private async Task EnrollDeviceLoginAsync(AuthSession owner, string? password, string? qrCode)
    {
        try
        {
            await WithAuthenticatedAsync(async session =>
            {
                // WithAuthenticatedAsync may supply a different session if the user switched
                // accounts meanwhile. Throwing cancellation then stops enrollment for the wrong
                // account, and the catch below logs it.
                if (session.UserId != owner.UserId || session.DeviceId != owner.DeviceId)
                    throw new OperationCanceledException();
                return await controlPlane.DeviceLoginAsync(sessions, owner.DeviceId, session, password, qrCode);
            });
            // Don't let a slow request for an abandoned login overwrite a later
            // selection or mark the device healthy for a different account.
            if (authSession?.UserId == owner.UserId && authSession?.DeviceId == owner.DeviceId)
                sessions.RememberDeviceLogin(owner, true);
        }
        catch (Exception exception)
        {
            // Enrollment failures are only logged; the sign-in itself stays in place.
            DiagnosticLog.Write("account.device-login-enrollment", exception);
        }
    }

    private void SetAuthFlow(AuthFlow flow, bool clearMessage = true)
    {
        if (clearMessage) HideAuthMessage();
        var automaticAccount = sessions.AutomaticLoginAccount();
        var rememberedDevice = sessions.RememberedDeviceLogin();
        // Automatic start is offered only on a device with no automatic account and no remembered
        // device login, and only while automatic registration is allowed. A remembered device
        // shows one-click login instead.
        var directCandidate = automaticAccount is null && rememberedDevice is null;
        var firstAutomaticDevice = directCandidate && sessions.AutomaticRegistrationAllowed;
        OneClickLoginButton.Visibility = automaticAccount is not null || rememberedDevice is not null
            ? Visibility.Visible : Visibility.Collapsed;
        AutomaticStartButton.Visibility = AutomaticReferralBox.Visibility = firstAutomaticDevice
            ? Visibility.Visible : Visibility.Collapsed;
        // The automatic referral box is only prefilled when empty, preferring a pending referral
        // code over the registration referral text.
        if (flow == AuthFlow.Automatic && string.IsNullOrWhiteSpace(AutomaticReferralBox.Text))
            AutomaticReferralBox.Text = pendingReferralCode ?? ReferralBox.Text;
        // Resetting the scan, challenge id and passwords on every switch stops a code requested in
        // one flow from completing another.
        ResetQrScan();
        currentAuthFlow = flow;
        challengeId = null;
        ClearPasswordFields();
        AutomaticAccountPanel.Visibility = flow == AuthFlow.Automatic
            ? Visibility.Visible : Visibility.Collapsed;
        QrAuthPanel.Visibility = flow == AuthFlow.Qr ? Visibility.Visible : Visibility.Collapsed;
        EmailBox.Visibility = AccountIdentityLabel.Visibility =
            flow is AuthFlow.Qr or AuthFlow.Automatic ? Visibility.Collapsed : Visibility.Visible;
        AccountIdentityLabel.Text = L(flow == AuthFlow.Login ? "AccountIdOrEmail" : "Email");
        LoginAuthPanel.Visibility = flow == AuthFlow.Login ? Visibility.Visible : Visibility.Collapsed;
        RegisterAuthPanel.Visibility = flow == AuthFlow.Register ? Visibility.Visible : Visibility.Collapsed;
        ResetAuthPanel.Visibility = flow == AuthFlow.Reset ? Visibility.Visible : Visibility.Collapsed;
        RegistrationCodePanel.Visibility = ResetCodePanel.Visibility = Visibility.Collapsed;
        RequestRegistrationCodeButton.Visibility = RequestResetCodeButton.Visibility = Visibility.Visible;
        AuthBackButton.Visibility = flow == AuthFlow.Automatic ? Visibility.Collapsed : Visibility.Visible;
        AuthTitleText.Text = L(flow switch {
            AuthFlow.Automatic => "Login",
            AuthFlow.Qr => "QrLoginTitle",
            AuthFlow.Login => "PasswordLoginTitle",
            AuthFlow.Register => "RegisterTitle",
            _ => "ResetPasswordTitle" });
        AuthHintText.Visibility = Visibility.Collapsed;
        EmailBox.IsEnabled = true;
        // Focus only moves while the login panel is visible.
        if (LoginPanel.Visibility == Visibility.Visible)
        {
            if (flow is AuthFlow.Qr or AuthFlow.Automatic) AuthCloseButton.Focus();
            else EmailBox.Focus();
        }
    }

    /// <summary>
    /// Besides the masked boxes, clears and hides each revealed plain-text twin and resets its
    /// toggle label. The twins are found by the naming convention Name + "Plain" and Name +
    /// "Reveal", and are skipped if absent.
    /// </summary>
    private void ClearPasswordFields()
    {
        LoginPasswordBox.Clear();
        RegisterPasswordBox.Clear();
        RegisterConfirmBox.Clear();
        ResetPasswordBox.Clear();
        ResetConfirmBox.Clear();
        foreach (var box in new[] { LoginPasswordBox, RegisterPasswordBox, ResetPasswordBox })
        {
            if (FindName(box.Name + "Plain") is TextBox plain)
            {
                plain.Visibility = Visibility.Collapsed;
                plain.Clear();
            }
            if (FindName(box.Name + "Reveal") is Button reveal)
                reveal.SetResourceReference(ContentControl.ContentProperty,
                    "DesktopShowPassword");
            box.Visibility = Visibility.Visible;
        }
        RegistrationCodeBox.Clear();
        ResetCodeBox.Clear();
    }

    /// <summary>
    /// Toggles between masked and plain display. The button's Tag names the PasswordBox, and its
    /// twin is that name plus "Plain". Any missing piece, or a running request, makes the click do
    /// nothing.
    /// </summary>
    private void RevealPassword_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || sender is not Button reveal ||
            reveal.Tag is not string passwordName ||
            FindName(passwordName) is not PasswordBox passwordBox ||
            FindName(passwordName + "Plain") is not TextBox plainBox) return;
        var show = plainBox.Visibility == Visibility.Collapsed;
        // Showing copies the password into the plain box. Hiding clears it again, so the plain
        // text does not stay in a TextBox.
        if (show) plainBox.Text = passwordBox.Password;
        plainBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        passwordBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        reveal.SetResourceReference(ContentControl.ContentProperty,
            show ? "DesktopHidePassword" : "DesktopShowPassword");
        if (show)
        {
            plainBox.Focus();
            plainBox.CaretIndex = plainBox.Text.Length;
        }
        else
        {
            plainBox.Clear();
            passwordBox.Focus();
        }
    }

    /// <summary>
    /// While the plain box is visible, its edits are copied back into the PasswordBox. The handlers
    /// read only PasswordBox.Password, so they still get the text the user sees.
    /// </summary>
    private void RevealedPassword_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox { Visibility: Visibility.Visible } plainBox &&
            plainBox.Tag is string passwordName &&
            FindName(passwordName) is PasswordBox passwordBox)
            passwordBox.Password = plainBox.Text;
    }

    /// <summary>
    /// Failure is an InvalidOperationException whose message is a short key, the same pattern as
    /// TermsRequired and InvalidVerificationCode, and it reaches ShowError through the caller's
    /// catch.
    /// </summary>
    private static void ValidateMatchingPassword(string password, string confirmation)
    {
        if (!PasswordPolicy.IsValidNewPassword(password, confirmation))
            throw new InvalidOperationException("InvalidPassword");
    }

    /// <summary>
    /// A selected plan is required even before sign-in. Without a session, RequireLogin is asked
    /// for a login with no pending action, so the purchase does not resume on its own afterwards.
    /// </summary>
    private async void PurchasePlan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (viewModel.Plans.Selected is not { } selected)
                throw new InvalidOperationException("SubscriptionRequired");
            if (authSession is null) { RequireLogin(PendingLoginAction.None); return; }
            await PurchasePlanAsync(selected);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }
}
