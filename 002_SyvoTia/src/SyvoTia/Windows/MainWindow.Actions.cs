/*
 * Handles the main window's button actions and its shutdown. Most actions set a busy flag and
 * redraw their section with ApplySubscription or ApplyLandingQrSection. They then await a launch
 * through Launcher and clear the flag in a finally block. A failed launch turns into feedback
 * text, but a cancellation or launch error is ignored when _lifetime is already cancelled. Closing
 * the window detaches handlers, stops background work and cancels _lifetime, then disposes the
 * process controller, the probe host and, last, _lifetime.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using Microsoft.UI;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using global::Windows.Graphics.Imaging;
using global::Windows.Storage;
using global::Windows.Storage.Streams;
using global::Windows.System;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Build;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;

namespace SyvoTia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Used only to build the mailto URI in SupportEmailButton_Click.
    /// </summary>
    private const string SupportEmailAddress = "support@vpn-helpdesk.example";

    /// <summary>
    /// A static readonly field keeps this delegate referenced for the life of the type, which a
    /// delegate used as a native callback needs so it is not collected.
    /// </summary>
    private static readonly LowLevelMouseProc MouseWheelProcedure = MouseWheelProc;

    /// <summary>
    /// Accepts only 1, 3 or 12 months and returns silently otherwise, so a 6 is ignored. A
    /// ConfirmationUri result is opened in the default handler, and any other result or a false
    /// launch shows the payment failure.
    /// </summary>
    private async Task BeginPaymentAsync(int months)
    {
        // Child family members cannot pay, and the busy flags stop a payment overlapping another
        // payment or a subscription refresh.
        if (_paymentBusy || _subscriptionRefreshBusy || !HasValidSubscriptionSnapshot || _bootstrap.Family?.Role == FamilyRole.Child)
        {
            return;
        }

        if (months is not (1 or 3 or 12))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_bootstrap.Email))
        {
            // With no email on record, the term is stored in _pendingPaymentMonths and
            // registration is opened instead of calling the payment client.
            _pendingPaymentMonths = months;
            OpenRegistrationIfEligible(true);
            return;
        }

        _paymentBusy = true;
        SubscriptionFeedbackTextBlock.Visibility = Visibility.Collapsed;
        // Redraws after setting _paymentBusy so the section shows the busy state during the
        // request.
        ApplySubscription();

        try
        {
            // Cancellation is swallowed only when the window lifetime is cancelled; other
            // exceptions escape after the finally block clears the flag.
            var result = await _paymentClient.BeginAsync(months, _lifetime.Token);
            // The && short-circuits, so the launcher runs only for a ConfirmationUri result.
            var launched = result is PaymentResult.ConfirmationUri confirmation
                && await Launcher.LaunchUriAsync(confirmation.Value);
            if (!launched)
            {
                ShowPaymentFailure();
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _paymentBusy = false;
            ApplySubscription();
        }
    }

    private async void SupportEmailButton_Click(object sender, RoutedEventArgs e)
    {
        var deviceId = OrdinaryDeviceId;
        // The device id is appended to the mail subject only when one is available.
        var subject = deviceId == null
            ? "Поддержка КнопкА"
            : "Поддержка КнопкА — Device ID: " + deviceId;

        try
        {
            // A false result (no mail application) falls through to the message, like an exception.
            if (await Launcher.LaunchUriAsync(new Uri("mailto:" + SupportEmailAddress + "?subject=" + Uri.EscapeDataString(subject))))
                return;
        }
        catch
        {
        }

        TechnicalInformationFeedbackTextBlock.Text = "Не удалось открыть почтовое приложение";
        TechnicalInformationFeedbackTextBlock.Visibility = Visibility.Visible;
    }

    private async void ExpiredBuildUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Copied to a local because the field is cleared before the await.
        var downloadUri = _expiredBuildDownloadUri;
        if (!_expiredBuildDialogGeneration.HasValue || downloadUri == null)
        {
            return;
        }

        // Clearing the generation and URI before launching makes a second click return early; the
        // launch result itself is not checked.
        _expiredBuildDialogGeneration = null;
        _expiredBuildDownloadUri = null;
        ExpiredBuildPanel.Visibility = Visibility.Collapsed;
        ExpiredBuildUpdateButton.IsEnabled = false;

        try
        {
            await Launcher.LaunchUriAsync(downloadUri);
        }
        catch (Exception) when (!_lifetime.IsCancellationRequested)
        {
        }
    }

    private async void LandingQrOpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_landingQrLaunchBusy || _lifetime.IsCancellationRequested || _bootstrap.LandingUri == null)
        {
            return;
        }

        _landingQrLaunchBusy = true;
        LandingQrFeedbackTextBlock.Visibility = Visibility.Collapsed;
        ApplyLandingQrSection();

        // Stays false when the launcher throws, so an exception and a false result both lead to
        // the feedback text.
        var launched = false;
        try
        {
            launched = await Launcher.LaunchUriAsync(_bootstrap.LandingUri);
        }
        catch (Exception) when (!_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _landingQrLaunchBusy = false;
            ApplyLandingQrSection();
        }

        // Runs after the finally block has cleared the busy flag; nothing is shown while the
        // window is shutting down.
        if (!launched && !_lifetime.IsCancellationRequested)
        {
            LandingQrFeedbackTextBlock.Text = "Не удалось открыть ссылку";
            LandingQrFeedbackTextBlock.Visibility = Visibility.Visible;
        }
    }

    private async void OnWindowClosed(object sender, WindowEventArgs args)
    {
        Closed -= OnWindowClosed;
        Activated -= OnWindowActivated;
        AppWindow.Changed -= OnAppWindowChanged;

        _trayIcon?.Dispose();
        _trayIcon = null;

        // A zero handle means no hook is installed, and resetting to zero prevents a second
        // unhook.
        if (_mouseHook != 0)
        {
            UnhookWindowsHookEx(_mouseHook);
            _mouseHook = 0;
        }

        // Cleared only if this window is the registered one, so another window's registration is
        // kept.
        if (ActiveWindow == this)
        {
            ActiveWindow = null;
        }

        _windowHandle = 0;
        HideMoscowHint();

        _serverProbeLifetime?.Cancel();
        _serverProbeLifetime = null;
        _healthCheckLifetime?.Cancel();
        _healthCheckLifetime = null;
        CancelActiveHealthRecovery();

        _technicalEmailCopiedLifetime?.Cancel();
        _technicalEmailCopiedLifetime?.Dispose();
        _technicalDeviceIdCopiedLifetime?.Cancel();
        _technicalDeviceIdCopiedLifetime?.Dispose();
        _supportEmailCopiedLifetime?.Cancel();
        _supportEmailCopiedLifetime?.Dispose();

        _settingsGearAnimationTimer.Stop();
        _settingsGearAnimationTimer.Tick -= SettingsGearAnimationTimer_Tick;

        try
        {
            // Errors are ignored so the rest of the teardown still runs.
            await _singBoxProbeHost.StopAsync();
        }
        catch
        {
        }

        // Cancelled only after the probe host has stopped; later handlers checking
        // IsCancellationRequested then treat launch errors as shutdown.
        _lifetime.Cancel();
        _connectionStateMachine.StatusChanged -= OnVpnStatusChanged;
        _uiState.RoutingModeChanged -= OnRoutingModeChanged;

        try
        {
            try
            {
                await _singBoxProcessController.DisposeAsync();
            }
            catch
            {
            }
        }
        finally
        {
            // In the finally block, so probe host disposal and the disposal of _lifetime run even
            // if the controller disposal path fails.
            try
            {
                await _singBoxProbeHost.DisposeAsync();
            }
            catch
            {
            }

            // Disposed last, after every awaited step that could still observe its token.
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Child accounts only refresh. NoAccess opens registration when allowed, otherwise starts a
    /// one-month payment. Every other state refreshes manually with the busy flag set around the
    /// await.
    /// </summary>
    private async void SubscriptionActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_subscriptionRefreshBusy || _paymentBusy || !HasValidSubscriptionSnapshot)
        {
            return;
        }

        if (_bootstrap.Family?.Role == FamilyRole.Child)
        {
            _subscriptionRefreshBusy = true;
            ApplySubscription();
            await RefreshBootstrapAsync(AuthRefreshReason.Manual);
            _subscriptionRefreshBusy = false;
            ApplySubscription();
            return;
        }

        if (_bootstrap.State == BootstrapState.NoAccess)
        {
            if (CanRegister)
            {
                OpenRegistrationIfEligible(false);
            }
            else
            {
                // BeginPaymentAsync applies its own guards, so the refresh flag is not set here.
                await BeginPaymentAsync(1);
            }

            return;
        }

        _subscriptionRefreshBusy = true;
        ApplySubscription();
        await RefreshBootstrapAsync(AuthRefreshReason.Manual);
        _subscriptionRefreshBusy = false;
        ApplySubscription();
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_updateLaunchBusy)
        {
            return;
        }

        var downloadUri = _bootstrap.WindowsDownloadUri;
        // Proceeds only when a newer build exists; latest 120 against current 118 launches, while
        // 118 against 118 returns.
        if (downloadUri == null
            || _bootstrap.WindowsLatestBuildNumber is not int latestBuild
            || latestBuild <= BuildInformation.BuildNumberValue)
        {
            return;
        }

        _updateLaunchBusy = true;
        SubscriptionFeedbackTextBlock.Visibility = Visibility.Collapsed;
        ApplySubscription();

        var failed = false;
        try
        {
            try
            {
                // A false result, or an exception not caused by shutdown, counts as failure; an
                // exception during shutdown leaves failed false and shows nothing.
                failed = !await Launcher.LaunchUriAsync(downloadUri);
            }
            catch (Exception) when (!_lifetime.IsCancellationRequested)
            {
                failed = true;
            }
        }
        finally
        {
            _updateLaunchBusy = false;
            ApplySubscription();
        }

        if (failed)
        {
            ShowUpdateLaunchFailure();
        }
    }
}
