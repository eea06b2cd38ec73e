using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.UI;
using WinRT.Interop;
using global::Windows.Graphics;

namespace SyvoTia.Windows;

public sealed partial class MainWindow : Window
{
    private void ApplyLandingQrSection()
    {
        // While a launch is busy, the button stays disabled and any feedback text is left visible.
        LandingQrButton.IsEnabled = !_landingQrLaunchBusy;
        if (!_landingQrLaunchBusy)
        {
            LandingQrFeedbackTextBlock.Visibility = Visibility.Collapsed;
        }
        var landingUri = _bootstrap.LandingUri;
        if (landingUri is null)
        {
            LandingQrPanel.Visibility = Visibility.Collapsed;
            LandingQrImage.Source = null;
            _landingQrUriText = null;
            return;
        }
        LandingQrPanel.Visibility = Visibility.Visible;
        var uriText = landingUri.AbsoluteUri;
        // Skip the render when this URI is already on screen or a render is in flight. The finally
        // block of RenderLandingQrAsync re-runs this method if the URI changed meanwhile, so no
        // change is lost.
        if (_landingQrUriText == uriText || _landingQrRenderPending) return;
        _ = RenderLandingQrAsync(landingUri, uriText);
    }

    private async Task RenderLandingQrAsync(Uri landingUri, string uriText)
    {
        _landingQrRenderPending = true;
        try
        {
            var image = await UI.LandingQrRenderer.RenderAsync(landingUri).ConfigureAwait(true);
            // The URI can change, or the window can close, while the image renders. Only an image
            // for the URI that is still current is shown and remembered.
            if (!_lifetime.IsCancellationRequested
                && _bootstrap.LandingUri?.AbsoluteUri == uriText)
            {
                LandingQrImage.Source = image;
                _landingQrUriText = uriText;
            }
        }
        catch (Exception) when (!_lifetime.IsCancellationRequested)
        {
            // A render failure hides the panel. _landingQrUriText stays unset, so a later call
            // tries again.
            LandingQrPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Clear the flag before the re-check below, otherwise ApplyLandingQrSection would
            // return early at its pending guard.
            _landingQrRenderPending = false;
            // The URI changed during the render, so that image was dropped. Start over for the new
            // URI.
            if (!_lifetime.IsCancellationRequested
                && _bootstrap.LandingUri?.AbsoluteUri != uriText)
            {
                ApplyLandingQrSection();
            }
        }
    }

#if SYVOTIA_OTHER_VERSION
    private async void LandingQr_Click(object sender, RoutedEventArgs e)
    {
        await LandingQrLauncher.LaunchAsync(
            () => LaunchLandingQrAsync(),
            busy => _landingQrLaunchBusy = busy,
            ApplyLandingQrSection,
            ItemTitle.Mono);
    }
#endif

    /// <summary>
    /// Null whenever the identity provider does not return the Available result. Callers then show
    /// a placeholder and disable copying.
    /// </summary>
    private string? OrdinaryDeviceId =>
        (App.DeviceIdentity.Get() as SyvoTia.Windows.Config.DeviceIdentityProvider.Result.Available)?.DeviceId;

    private void ApplyBuildInformation()
    {
        BuildInformationFooterTextBlock.Text =
            "КнопкА Prod.Build." + SyvoTia.Windows.Build.BuildInformation.DisplayVersion;
    }

    private void ApplyTelegramChannelSection()
    {
        TelegramChannelPanel.Visibility = Visibility.Visible;
        TelegramChannelButton.IsEnabled = !_telegramChannelLaunchBusy;
        if (!_telegramChannelLaunchBusy)
        {
            TelegramChannelFeedbackTextBlock.Visibility = Visibility.Collapsed;
        }
    }

#if SYVOTIA_OTHER_VERSION
    private async void TelegramChannel_Click(object sender, RoutedEventArgs e)
    {
        await TelegramChannelLauncher.LaunchAsync(
            () => LaunchTelegramChannelAsync(),
            busy => _telegramChannelLaunchBusy = busy,
            ApplyTelegramChannelSection);
    }
#endif

    private void ApplyTechnicalInformation()
    {
        TechnicalInformationPanel.Visibility = Visibility.Visible;
        var email = string.IsNullOrWhiteSpace(_bootstrap.Email) ? null : _bootstrap.Email;
        CopyTechnicalEmailButton.Visibility = email is null ? Visibility.Collapsed : Visibility.Visible;
        TechnicalEmailDivider.Visibility = email is null ? Visibility.Collapsed : Visibility.Visible;
        TechnicalEmailTextBlock.Text = email ?? string.Empty;
        var deviceId = OrdinaryDeviceId;
        TechnicalDeviceIdTextBlock.Text = deviceId is null ? "Недоступен" : MiddleEllipsizedDeviceId(deviceId);
        CopyTechnicalDeviceIdButton.IsEnabled = deviceId is not null;
        TechnicalInformationFeedbackTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Ids longer than 17 characters keep their first 8 and last 8 characters around an ellipsis.
    /// For example, a 32-character id becomes 8 + 1 + 8 = 17 characters.
    /// </summary>
    private static string MiddleEllipsizedDeviceId(string deviceId) =>
        deviceId.Length <= 17 ? deviceId : $"{deviceId[..8]}…{deviceId[^8..]}";

    private void CopyTechnicalEmail_Click(object sender, RoutedEventArgs e)
    {
        var email = string.IsNullOrWhiteSpace(_bootstrap.Email) ? null : _bootstrap.Email;
        if (email is not null && TryCopyToClipboard(email))
        {
            AcknowledgeTechnicalCopy(isEmail: true);
        }
    }

    private void CopyTechnicalDeviceId_Click(object sender, RoutedEventArgs e)
    {
        var deviceId = OrdinaryDeviceId;
        if (deviceId is not null && TryCopyToClipboard(deviceId))
        {
            AcknowledgeTechnicalCopy(isEmail: false);
        }
    }

    private static bool TryCopyToClipboard(string text)
    {
        try
        {
            var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void AcknowledgeTechnicalCopy(bool isEmail)
    {
        var button = isEmail ? CopyTechnicalEmailButtonAction : CopyTechnicalDeviceIdButtonAction;
        // Cancel the previous restore timer for this button. Otherwise a timer from an earlier
        // click could revert the label too soon after a repeated click.
        var previous = isEmail ? _technicalEmailCopiedLifetime : _technicalDeviceIdCopiedLifetime;
        previous?.Cancel();
        previous?.Dispose();
        // The source is linked to the window lifetime, so closing the window also stops a pending
        // restore.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        if (isEmail) _technicalEmailCopiedLifetime = lifetime;
        else _technicalDeviceIdCopiedLifetime = lifetime;
        button.Content = "Скопировано";
        button.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x65, 0xD9, 0x9B));
        _ = RestoreTechnicalCopyTextAsync(isEmail, lifetime);
    }

    private async Task RestoreTechnicalCopyTextAsync(bool isEmail, CancellationTokenSource lifetime)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1500), lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Do not touch controls once the window lifetime has ended.
        if (_lifetime.IsCancellationRequested) return;
        var currentLifetime = isEmail ? _technicalEmailCopiedLifetime : _technicalDeviceIdCopiedLifetime;
        // Only the most recent copy may restore the label. An older timer that was not cancelled
        // in time exits here.
        if (!ReferenceEquals(currentLifetime, lifetime)) return;
        var button = isEmail ? CopyTechnicalEmailButtonAction : CopyTechnicalDeviceIdButtonAction;
        button.Content = "Скопировать";
        button.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xC9, 0xD8, 0xFF));
    }

    private void CopySupportEmail_Click(object sender, RoutedEventArgs e)
    {
        if (!TryCopyToClipboard("support@helpdesk.example"))
        {
            return;
        }
        // Same replace-and-cancel rule as AcknowledgeTechnicalCopy: only the newest click's timer
        // restores the label.
        _supportEmailCopiedLifetime?.Cancel();
        _supportEmailCopiedLifetime?.Dispose();
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _supportEmailCopiedLifetime = lifetime;
        CopySupportEmailButton.Content = "Скопировано";
        CopySupportEmailButton.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x65, 0xD9, 0x9B));
        _ = RestoreSupportEmailCopyTextAsync(lifetime);
    }

    private async Task RestoreSupportEmailCopyTextAsync(CancellationTokenSource lifetime)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1500), lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Restore only if the window is alive and this timer is still the current one.
        if (_lifetime.IsCancellationRequested || !ReferenceEquals(_supportEmailCopiedLifetime, lifetime))
        {
            return;
        }
        CopySupportEmailButton.Content = "Скопировать";
        CopySupportEmailButton.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x91, 0xBC, 0xFF));
    }

    private async void ContactSupport_Click(object sender, RoutedEventArgs e)
    {
        // The message text is escaped into the deep link's query. It carries the build version and
        // the device id or platform for support.
        var uri = new Uri("tg://msg?to=%40HelpDeskBot&text=" + Uri.EscapeDataString(
            "Здравствуйте, у меня обратный вопрос по кнопке.\n" +
            "windows;app " + SyvoTia.Windows.Build.BuildInformation.DisplayVersion + ";" + SupportDeviceIdOrPlatform() + "\n\n"));
        // A launch failure is ignored, so the click has no visible effect.
        try
        {
            await global::Windows.System.Launcher.LaunchUriAsync(uri);
        }
        catch
        {
        }
    }

    private void CopyPersonalPromo_Click(object sender, RoutedEventArgs e)
    {
        // Without a personal code there is nothing to copy.
        if (string.IsNullOrWhiteSpace(_bootstrap.MyRefId)) return;
        try
        {
            var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(_bootstrap.MyRefId);
            global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            CopyPersonalPromoButton.Content = "Скопировано";
        }
        catch { }
    }

    private void FriendPromoTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var normalized = NormalizePromo(FriendPromoTextBox.Text);
        if (FriendPromoTextBox.Text != normalized)
        {
            // Setting Text moves the caret to the start, so put it back at the end of the
            // normalized value.
            var caret = normalized.Length;
            FriendPromoTextBox.Text = normalized;
            FriendPromoTextBox.SelectionStart = caret;
        }
        // Any edit clears the previous result message.
        PromoFeedbackTextBlock.Visibility = Visibility.Collapsed;
        ApplyPromoSection();
    }

    private async void ApplyFriendPromo_Click(object sender, RoutedEventArgs e) => await ApplyFriendPromoAsync();
    private async void FriendPromoKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            await ApplyFriendPromoAsync();
        }
    }

    private async Task ApplyFriendPromoAsync()
    {
        // Normalize again on submit, because the box can hold text that never went through
        // TextChanged.
        var code = NormalizePromo(FriendPromoTextBox.Text);
        FriendPromoTextBox.Text = code;
        // Do nothing while a request runs, once a code has already been used, or unless the code
        // has exactly 4 characters.
        if (_promoBusy || _bootstrap.RefIdUsed is not null || code.Length != 4) return;
        _promoBusy = true;
        // Clear the previous success so the section does not show stale days during the request.
        _promoSuccessDays = null;
        PromoFeedbackTextBlock.Visibility = Visibility.Collapsed;
        ApplyPromoSection();
        try
        {
            var result = await _promoClient.ApplyAsync(code, _lifetime.Token);
            if (result is PromoSubmitResult.Applied applied)
            {
                _promoSuccessDays = applied.DaysAdded;
                // Refresh so the section reflects the applied code.
                await RefreshBootstrapAsync(AuthRefreshReason.Manual);
            }
            else
            {
                var text = result switch
                {
                    PromoSubmitResult.KnownFailure { Code: "invalid_promo" } => "Промо-код не найден",
                    PromoSubmitResult.KnownFailure { Code: "self_referral" } => "Нельзя использовать свой собственный код",
                    PromoSubmitResult.KnownFailure { Code: "already_used" } => "Вы уже использовали промо-код",
                    PromoSubmitResult.KnownFailure { Code: "no_active_access" } => "Промо-код можно применить после активации подписки",
                    _ => "Не удалось применить код. Проверьте соединение и попробуйте снова."
                };
                PromoFeedbackTextBlock.Text = text;
                PromoFeedbackTextBlock.Foreground = new SolidColorBrush(Danger);
                PromoFeedbackTextBlock.Visibility = Visibility.Visible;
                // The server says a code was already used, so refresh. RefIdUsed should then get a
                // value and block further attempts.
                if (result is PromoSubmitResult.KnownFailure { Code: "already_used" })
                {
                    await RefreshBootstrapAsync(AuthRefreshReason.Manual);
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
        finally { _promoBusy = false; ApplyPromoSection(); }
    }

    private void OpenRegistrationIfEligible(bool purchaseIntent = false)
    {
        // Opens only when registration is allowed, the panel is closed, nothing is running, and no
        // trial from this session is waiting to be shown.
        if (!CanRegister || _registrationOpen || _registrationBusy || _registrationTrialDays is not null) return;
        // Remembered so that a confirmed registration goes straight on to payment.
        _pendingPurchaseAfterEmail = purchaseIntent;
        _registrationOpen = true;
        RegistrationTitleTextBlock.Text = "Введите email";
        RegistrationDescriptionTextBlock.Text = "Email нужен для восстановления подписки и получения чека";
        RegistrationTrialTextBlock.Visibility = Visibility.Collapsed;
        RegistrationSuccessTextBlock.Visibility = Visibility.Collapsed;
        RegistrationDoneButton.Visibility = Visibility.Collapsed;
        RegistrationRefreshButton.Visibility = Visibility.Collapsed;
        RegistrationEmailTextBox.Visibility = Visibility.Visible;
        RegistrationPromoLabel.Visibility = Visibility.Visible;
        RegistrationPromoTextBox.Visibility = Visibility.Visible;
        RegistrationSubmitButton.Visibility = Visibility.Visible;
        RegistrationSubmitButton.IsEnabled = true;
        RegistrationErrorTextBlock.Visibility = Visibility.Collapsed;
        RegistrationEmailErrorTextBlock.Visibility = Visibility.Collapsed;
        RegistrationProgressTextBlock.Visibility = Visibility.Collapsed;
        RegistrationPanel.Visibility = Visibility.Visible;
        HideTextBoxClearButton(RegistrationEmailTextBox);
        HideTextBoxClearButton(RegistrationPromoTextBox);
        RegistrationEmailTextBox.Focus(FocusState.Programmatic);
    }

    private void OpenRegistration_Click(object sender, RoutedEventArgs e) => OpenRegistrationIfEligible();

    private static void HideTextBoxClearButton(TextBox textBox)
    {
        // Build the template first. Before this, the clear button does not exist in the visual
        // tree and cannot be found.
        textBox.ApplyTemplate();
        foreach (var child in FindVisualChildren<FrameworkElement>(textBox))
        {
            // The clear button is collapsed, shrunk to zero width and made not hit-testable, so it
            // neither shows nor takes space.
            if (child.Name is "DeleteButton" or "ClearButton")
            {
                child.Visibility = Visibility.Collapsed;
                child.Opacity = 0;
                child.IsHitTestVisible = false;
                child.Width = 0;
                child.MinWidth = 0;
                child.MaxWidth = 0;
                child.Margin = new Thickness(0);
            }
        }
    }

    /// <summary>
    /// Depth-first walk that yields every descendant of type T, not only direct children.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild) yield return typedChild;
            foreach (var descendant in FindVisualChildren<T>(child)) yield return descendant;
        }
    }
    private void RegistrationOverlay_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Tapping outside the card closes the panel, but not while a request is running.
        if (!_registrationBusy) CloseRegistration();
    }
    /// <summary>
    /// Mark taps on the card as handled, so they do not bubble up to the overlay and close the
    /// panel.
    /// </summary>
    private void RegistrationCard_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => e.Handled = true;
    private void CloseRegistration_Click(object sender, RoutedEventArgs e) => CloseRegistration();
    private void CloseRegistration()
    {
        // Closing during a request is refused. Callers that need to close must clear
        // _registrationBusy first.
        if (_registrationBusy) return;
        _registrationOpen = false;
        _pendingPurchaseAfterEmail = false;
        _registrationTrialDays = null;
        _registrationPromoResult = null;
        _registrationPromoDays = null;
        RegistrationPanel.Visibility = Visibility.Collapsed;
        RegistrationEmailTextBox.Text = string.Empty;
        RegistrationPromoTextBox.Text = string.Empty;
        RegistrationErrorTextBlock.Visibility = Visibility.Collapsed;
        RegistrationEmailErrorTextBlock.Visibility = Visibility.Collapsed;
    }

    private async void SubmitRegistration_Click(object sender, RoutedEventArgs e) => await SubmitRegistrationAsync();
    private async void RegistrationKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == global::Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            await SubmitRegistrationAsync();
        }
    }

    private async Task SubmitRegistrationAsync()
    {
        if (!CanRegister || _registrationBusy) return;
        var email = RegistrationEmailTextBox.Text.Trim().ToLowerInvariant();
        var promo = NormalizePromo(RegistrationPromoTextBox.Text);
        // The box now holds the normalized value, so the check below tests the promo after
        // normalization. An empty promo is allowed and is sent as null.
        RegistrationPromoTextBox.Text = promo;
        if (!Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$"))
        {
            ShowRegistrationError("Введите корректный email");
            return;
        }
        // Non-empty input must normalize to exactly 4 characters. For example, "ab-1" becomes
        // "AB1" and is rejected.
        if (RegistrationPromoTextBox.Text.Length > 0 && promo.Length != 4)
        {
            ShowRegistrationError("Введите промо-код из 4 символов");
            return;
        }
        _registrationBusy = true;
        SetRegistrationBusy("Сохраняем…");
        try
        {
            var outcome = await _emailRegistrationClient.RegisterAsync(
                email,
                promo.Length == 0 ? null : promo,
                _lifetime.Token);
            if (outcome is EmailRegistrationResult.TrialGranted granted)
            {
                _registrationTrialDays = granted.TrialDays;
                _registrationPromoResult = granted.PromoResult;
                _registrationPromoDays = granted.PromoDaysAdded;
                // Busy stays set through confirmation. ConfirmRegistrationAsync clears it.
                SetRegistrationBusy("Активируем подписку…\nПодключаемся к серверу");
                await ConfirmRegistrationAsync();
            }
            else
            {
                // On failure, clear busy before restoring the form so the user can retry.
                _registrationBusy = false;
                SetRegistrationEditable();
                ShowRegistrationError(outcome is EmailRegistrationResult.KnownFailure
                    ? "Ошибка авторизации. Попробуйте позже или напишите в поддержку."
                    : "Нет соединения. Попробуйте ещё раз.");
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }

    private async Task ConfirmRegistrationAsync()
    {
        await RefreshBootstrapAsync(AuthRefreshReason.RegistrationConfirm);
        // Clear busy before any CloseRegistration call below, because it returns early while busy.
        _registrationBusy = false;
        // Success needs a valid subscription, a stored email and a trial granted in this session.
        // Otherwise the user gets a refresh button in place of submit.
        if (HasValidSubscriptionSnapshot
            && !string.IsNullOrWhiteSpace(_bootstrap.Email)
            && _registrationTrialDays is not null)
        {
            if (_pendingPurchaseAfterEmail)
            {
                // Clear the purchase flag before closing. CloseRegistration also clears the trial
                // and promo state.
                _pendingPurchaseAfterEmail = false;
                CloseRegistration();
                await BeginPaymentAsync(_pendingPaymentMonths);
            }
            else
            {
                ShowRegistrationSuccess(_registrationTrialDays.Value);
            }
        }
        else
        {
            SetRegistrationEditable();
            ShowRegistrationError("Статус не обновлён. Попробуйте ещё раз.", canRefresh: true);
        }
    }

    private async void RefreshRegistration_Click(object sender, RoutedEventArgs e)
    {
        // Refresh only makes sense after a trial was granted and while nothing else is running.
        if (_registrationBusy || _registrationTrialDays is null) return;
        _registrationBusy = true;
        SetRegistrationBusy("Обновляем…");
        await ConfirmRegistrationAsync();
    }

    private static string NormalizePromo(string value) =>
        new(value.Where(char.IsAsciiLetterOrDigit).Take(4).Select(char.ToUpperInvariant).ToArray());

    private void SetRegistrationBusy(string text)
    {
        RegistrationProgressTextBlock.Text = text;
        RegistrationProgressTextBlock.Visibility = Visibility.Visible;
        RegistrationSubmitButton.IsEnabled = false;
        // Busy hides the refresh button. ShowRegistrationError shows it again when it is needed.
        RegistrationRefreshButton.Visibility = Visibility.Collapsed;
    }

    private void SetRegistrationEditable()
    {
        RegistrationProgressTextBlock.Visibility = Visibility.Collapsed;
        RegistrationSubmitButton.IsEnabled = true;
    }

    private void ShowRegistrationError(string text, bool canRefresh = false)
    {
        // The email message is recognized by exact text match and shown under the email box.
        // Changing that string in one place only would send it to the general error line.
        var emailError = text == "Введите корректный email";
        RegistrationEmailErrorTextBlock.Text = emailError ? text : string.Empty;
        RegistrationEmailErrorTextBlock.Visibility = emailError ? Visibility.Visible : Visibility.Collapsed;
        RegistrationErrorTextBlock.Text = emailError ? string.Empty : text;
        RegistrationErrorTextBlock.Visibility = emailError ? Visibility.Collapsed : Visibility.Visible;
        RegistrationRefreshButton.Visibility = canRefresh ? Visibility.Visible : Visibility.Collapsed;
        // Submit and refresh take turns: exactly one of them is visible.
        RegistrationSubmitButton.Visibility = canRefresh ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowRegistrationSuccess(int days)
    {
        RegistrationProgressTextBlock.Visibility = Visibility.Collapsed;
        RegistrationErrorTextBlock.Visibility = Visibility.Collapsed;
        RegistrationEmailErrorTextBlock.Visibility = Visibility.Collapsed;
        RegistrationEmailTextBox.Visibility = Visibility.Collapsed;
        RegistrationPromoLabel.Visibility = Visibility.Collapsed;
        RegistrationPromoTextBox.Visibility = Visibility.Collapsed;
        RegistrationSubmitButton.Visibility = Visibility.Collapsed;
        RegistrationTitleTextBlock.Text = "Готово";
        RegistrationDescriptionTextBlock.Text = string.Empty;
        RegistrationTrialDaysRun.Text = DaysPhrase(days);
        RegistrationTrialTextBlock.Visibility = Visibility.Visible;
        // The added days line appears only when the server reported "applied" with a day count.
        // "invalid" and "self" show a reassurance instead. Any other result shows nothing.
        if (_registrationPromoResult == "applied" && _registrationPromoDays is int promoDays)
        {
            RegistrationPromoPrefixRun.Text = "Промокод успешно активирован. Добавлено ";
            RegistrationPromoDaysRun.Text = "+" + DaysPhrase(promoDays);
            RegistrationPromoSuffixRun.Text = " подписки";
            RegistrationSuccessTextBlock.Visibility = Visibility.Visible;
        }
        else
        {
            RegistrationPromoPrefixRun.Text = _registrationPromoResult switch
            {
                "invalid" => "Промокод не найден — но не переживайте, регистрация прошла успешно",
                "self" => "Свой собственный промокод использовать нельзя — но регистрация прошла успешно",
                _ => string.Empty
            };
            RegistrationPromoDaysRun.Text = string.Empty;
            RegistrationPromoSuffixRun.Text = string.Empty;
            RegistrationSuccessTextBlock.Visibility = string.IsNullOrEmpty(RegistrationPromoPrefixRun.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        RegistrationDoneButton.Visibility = Visibility.Visible;
    }

    private static string DaysPhrase(int days) => $"{days} {DaysWord(days)}";
    /// <summary>
    /// Russian plural for "time(s)": 11–19 use "раз", endings 2–4 use "раза", everything else uses
    /// "раз". For example, 22 gives "раза" and 12 gives "раз".
    /// </summary>
    private static string UsesWord(int count) => count % 100 is >= 11 and <= 19 ? "раз" : count % 10 is 2 or 3 or 4 ? "раза" : "раз";
}
