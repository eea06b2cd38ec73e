using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Web.Http;
using System.Management;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;
using SyvoTia.Windows.Probe;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QRCoder;
using WinRT.Interop;

namespace SyvoTia.Windows
{
    public sealed partial class MainWindow : Window
    {
        private static string DaysWord(int days)
        {
            // Russian plural agreement: 11–19 always take "дней", e.g. 12 → "дней", 21 → "день",
            // 23 → "дня", 25 → "дней".
            var ending = days % 100;
            if (ending >= 11 && ending <= 19)
                return "дней";
            return (days % 10) switch
            {
                1 => "день",
                2 or 3 or 4 => "дня",
                _ => "дней",
            };
        }

#if SYVOTIA_OTHER_VERSION
        private async void SubscriptionStatusCard_Click(object sender, RoutedEventArgs e)
        {
            // Review-mode promos buy a fixed free tier directly and never open the payment page.
            switch (_bootstrap.Promo ?? PromoPresentation.Default())
            {
                case PromoPresentation.AppleReviewButtons buttons:
                    BuyPlanTier(buttons.FreeIosTier);
                    return;
                case PromoPresentation.PlayReviewButtons buttons:
                    BuyPlanTier(buttons.FreeAndroidTier);
                    return;
            }
            // The busy flag blocks double clicks while the payment page is opening; UpdateViews
            // reflects the flag before and after the await.
            if (_paymentLaunchBusy) return;
            _paymentLaunchBusy = true;
            UpdateViews();
            var opened = await _paymentLaunchClient.OpenAsync();
            _paymentLaunchBusy = false;
            if (!opened)
            {
                ShowPaymentFailure();
            }
            UpdateViews();
        }
#endif

        private async void SubscriptionRenew12_Click(object sender, RoutedEventArgs e)
        {
            await BeginPaymentAsync(12);
        }

        private async void SubscriptionRenew3_Click(object sender, RoutedEventArgs e)
        {
            await BeginPaymentAsync(3);
        }

        private async void SubscriptionRenew1_Click(object sender, RoutedEventArgs e)
        {
            await BeginPaymentAsync(1);
        }

#if SYVOTIA_OTHER_VERSION
        private async void SubscriptionUpdate_Click(object sender, RoutedEventArgs e)
        {
            var update = _bootstrap.Update ?? AppUpdate.None();
            if (update.State != AppUpdateState.Installable) return;
            // The downloaded installer is cached, so a later click reuses it instead of
            // downloading again.
            if (_availableUpdate == null)
            {
                _availableUpdate = await Task.Run(() => new InstallerDownloader().Download(update, _bootstrap.ReadyConfiguration?.Updates, null));
            }
            if (_availableUpdate == null)
            {
                ShowUpdateLaunchFailure();
                return;
            }
            // The tunnel is torn down before the installer starts, because the process exits right
            // after launch.
            if (_liveConnectionToken.HasValue)
            {
                await DisconnectAsync();
            }
            try
            {
                Process.Start(new ProcessStartInfo(_availableUpdate.Value.InstallerPath) { UseShellExecute = true });
                // The app exits immediately so the installer can replace its files.
                Environment.Exit(0);
            }
            catch
            {
                ShowUpdateLaunchFailure();
            }
        }
#endif

        private void ShowUpdateLaunchFailure()
        {
            SubscriptionFeedbackTextBlock.Text = "Не удалось начать скачивание. Попробуйте ещё раз.";
            SubscriptionFeedbackTextBlock.Visibility = Visibility.Visible;
        }

#if SYVOTIA_OTHER_VERSION
        private async Task BeginPaymentAsync(int months = 1)
        {
            if (_paymentLaunchBusy) return;
            _paymentLaunchBusy = true;
            UpdateViews();
            var opened = await _paymentLaunchClient.OpenAsync(months);
            _paymentLaunchBusy = false;
            if (!opened)
            {
                ShowPaymentFailure();
            }
            UpdateViews();
        }
#endif

        private void ShowPaymentFailure()
        {
            SubscriptionFeedbackTextBlock.Text = "Не удалось открыть страницу оплаты. Попробуйте ещё раз.";
            SubscriptionFeedbackTextBlock.Visibility = Visibility.Visible;
        }

        private void FamilyTariffToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The guard skips toggle events raised while this code sets the UI itself, or while a
            // mutation runs.
            if (_applyingFamilyUi || _familyBusy) return;
            var family = _bootstrap.Family;
            if (family == null || !family.Available) return;
            if (family.Role == FamilyRole.Classic && FamilyTariffToggle.IsOn)
                OpenFamilyDialog(FamilyDialogMode.RoleChoice);
            else if (family.Role == FamilyRole.Root && !FamilyTariffToggle.IsOn)
                OpenFamilyDialog(FamilyDialogMode.Disable);
            // The toggle is snapped back to the stored role; the real switch only happens after
            // the dialog is confirmed.
            ApplyFamilyPresentation();
        }

        private void FamilyLeave_Click(object sender, RoutedEventArgs e)
        {
            if (_familyBusy) return;
            var family = _bootstrap.Family;
            if (family?.Available == true && family.Role == FamilyRole.Child)
                OpenFamilyDialog(FamilyDialogMode.Leave);
        }

        private void FamilyCodeCard_Click(object sender, RoutedEventArgs e)
        {
            // While the copied flag is set, repeat clicks are ignored for 1500 ms.
            if (_familyBusy || _familyCodeCopied) return;
            var family = _bootstrap.Family;
            if (family == null || family.Role != FamilyRole.Root) return;
            var raw = family.FamilyRefId;
            if (raw == null) return;
            if (TryCopyToClipboard(FamilyCode.Format(raw)))
            {
                _familyCodeCopied = true;
                DispatcherQueue.TryEnqueue(async () =>
                {
                    await Task.Delay(1500);
                    _familyCodeCopied = false;
                });
            }
        }

        private void OpenFamilyDialog(FamilyDialogMode mode)
        {
            if (_familyBusy || mode == FamilyDialogMode.None) return;
            _familyDialogMode = mode;
            _familyInlineError = null;
            FamilyRoleChoicePanel.Visibility = mode == FamilyDialogMode.RoleChoice ? Visibility.Visible : Visibility.Collapsed;
            FamilyJoinPanel.Visibility = mode == FamilyDialogMode.Join ? Visibility.Visible : Visibility.Collapsed;
            FamilyDialogPrimaryButton.Visibility = mode is FamilyDialogMode.Join or FamilyDialogMode.Disable or FamilyDialogMode.Leave
                ? Visibility.Visible : Visibility.Collapsed;
            FamilyDialogTitleTextBlock.Text = mode switch
            {
                FamilyDialogMode.Disable => "Отключить семейный тариф?",
                FamilyDialogMode.Leave => "Отвязать устройство?",
                _ => "Семейный тариф",
            };
            FamilyDialogTitleTextBlock.FontSize = mode == FamilyDialogMode.Disable ? 21 : 24;
            FamilyDialogDescriptionTextBlock.Text = mode switch
            {
                FamilyDialogMode.RoleChoice => "Как будет использоваться это устройство?",
                FamilyDialogMode.Join => "Введите 8-значный код основного устройства",
                FamilyDialogMode.Leave => "Будет выполнен переход на стандартный тариф",
                _ => string.Empty,
            };
            FamilyDialogDescriptionTextBlock.Visibility = string.IsNullOrEmpty(FamilyDialogDescriptionTextBlock.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            FamilyDialogPrimaryButton.Content = mode switch
            {
                FamilyDialogMode.Join => "Подключить",
                FamilyDialogMode.Disable => "Отключить",
                FamilyDialogMode.Leave => "Отвязать",
                _ => string.Empty,
            };
            // Join starts disabled until a valid code is entered; other modes can confirm at once.
            FamilyDialogPrimaryButton.IsEnabled = mode != FamilyDialogMode.Join;
            var destructive = mode is FamilyDialogMode.Disable or FamilyDialogMode.Leave;
            FamilyDialogPrimaryButton.Background = new SolidColorBrush(destructive
                ? ColorHelper.FromArgb(255, 220, 38, 38)
                : ColorHelper.FromArgb(255, 59, 130, 246));
            FamilyDialogPrimaryButton.BorderBrush = new SolidColorBrush(destructive
                ? ColorHelper.FromArgb(255, 248, 113, 113)
                : ColorHelper.FromArgb(255, 115, 169, 255));
            if (mode == FamilyDialogMode.Join)
            {
                // Clearing the text under the guard keeps TextChanged from re-validating.
                _applyingFamilyUi = true;
                FamilyCodeTextBox.Text = string.Empty;
                _applyingFamilyUi = false;
                FamilyCodeValidationTextBlock.Visibility = Visibility.Collapsed;
                FamilyDialogPrimaryButton.IsEnabled = false;
            }
            FamilyDialogPanel.Visibility = Visibility.Visible;
            if (mode == FamilyDialogMode.Join)
            {
                HideTextBoxClearButton(FamilyCodeTextBox);
                FamilyCodeTextBox.Focus(FocusState.Programmatic);
                // The clear button is hidden again after layout, since focusing can bring it back.
                DispatcherQueue.TryEnqueue(() => HideTextBoxClearButton(FamilyCodeTextBox));
            }
            ApplyFamilyPresentation();
        }

        private void CloseFamilyDialog()
        {
            if (_familyBusy) return;
            FamilyDialogPanel.Visibility = Visibility.Collapsed;
            _familyDialogMode = FamilyDialogMode.None;
            _applyingFamilyUi = true;
            FamilyCodeTextBox.Text = string.Empty;
            _applyingFamilyUi = false;
        }

        private void ReconcileFamilyDialogAfterBootstrap()
        {
            // Before re-showing the dialog, the mode is checked against the refreshed role; a
            // dialog whose action no longer applies is closed silently.
            if (_familyDialogMode == FamilyDialogMode.None) return;
            var family = _bootstrap.Family;
            var valid = family != null && family.Available;
            if (valid)
            {
                valid = _familyDialogMode switch
                {
                    FamilyDialogMode.RoleChoice or FamilyDialogMode.Join => family.Role == FamilyRole.Classic,
                    FamilyDialogMode.Disable => family.Role == FamilyRole.Root,
                    FamilyDialogMode.Leave => family.Role == FamilyRole.Child,
                    _ => false,
                };
            }
            if (valid) return;
            FamilyDialogPanel.Visibility = Visibility.Collapsed;
            _familyDialogMode = FamilyDialogMode.None;
        }

        private void FamilyDialogOverlay_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (!_familyBusy) CloseFamilyDialog();
        }

        private void FamilyDialogCard_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Marking the tap handled keeps taps inside the card from reaching the overlay and
            // closing the dialog.
            e.Handled = true;
        }

        private void FamilyPrimaryRole_Click(object sender, RoutedEventArgs e)
        {
            if (_familyBusy) return;
            // The dialog is closed before starting the mutation, because CloseFamilyDialog does
            // nothing once the busy flag is set.
            CloseFamilyDialog();
            _ = PerformFamilyMutationAsync(FamilyMutation.Enable);
        }

        private void FamilyChildRole_Click(object sender, RoutedEventArgs e)
        {
            var family = _bootstrap.Family;
            if (_familyBusy || family == null || family.Role != FamilyRole.Classic) return;
            CloseFamilyDialog();
            OpenFamilyDialog(FamilyDialogMode.Join);
        }

        private void FamilyCodeTextBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            if (_applyingFamilyUi) return;
            HideTextBoxClearButton(FamilyCodeTextBox);
            DispatcherQueue.TryEnqueue(() => HideTextBoxClearButton(FamilyCodeTextBox));
            var formatted = FamilyCode.FilterInput(FamilyCodeTextBox.Text);
            // Text is rewritten only when filtering changed it; the caret is moved to the end so
            // typing continues naturally.
            if (formatted != FamilyCodeTextBox.Text)
            {
                _applyingFamilyUi = true;
                FamilyCodeTextBox.Text = formatted;
                FamilyCodeTextBox.SelectionStart = formatted.Length;
                _applyingFamilyUi = false;
            }
            var normalized = FamilyCode.Normalize(formatted);
            FamilyDialogPrimaryButton.IsEnabled = normalized != null;
            // The error is shown only once 8 characters, not counting dashes, are entered but
            // still fail to normalize; incomplete input stays quiet.
            FamilyCodeValidationTextBlock.Visibility =
                formatted.Replace("-", string.Empty).Length == 8 && normalized == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FamilyCodeTextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Enter submits only when the button would, so an invalid code is never sent.
            if (e.Key == global::Windows.System.VirtualKey.Enter && FamilyDialogPrimaryButton.IsEnabled)
            {
                e.Handled = true;
                FamilyDialogPrimary_Click(sender, e);
            }
        }

        private void FamilyDialogPrimary_Click(object sender, RoutedEventArgs e)
        {
            if (_familyBusy) return;
            var mode = _familyDialogMode;
            var familyCode = mode == FamilyDialogMode.Join ? FamilyCode.Normalize(FamilyCodeTextBox.Text) : null;
            if (mode == FamilyDialogMode.Join && familyCode == null) return;
            var mutation = mode switch
            {
                FamilyDialogMode.Join => FamilyMutation.Join,
                FamilyDialogMode.Disable => FamilyMutation.Disable,
                FamilyDialogMode.Leave => FamilyMutation.Leave,
                _ => (FamilyMutation?)null,
            };
            if (!mutation.HasValue) return;
            CloseFamilyDialog();
            _ = PerformFamilyMutationAsync(mutation.Value, familyCode);
        }

        private async Task PerformFamilyMutationAsync(FamilyMutation mutation, string? familyCode = null)
        {
            if (_familyBusy) return;
            // The role is checked again here, because the bootstrap may have changed between
            // opening the dialog and confirming it.
            if (!FamilyMutationAllowed(mutation, _bootstrap.Family))
            {
                _familyInlineError = "Состояние подписки изменилось. Обновите данные";
                ApplySubscription();
                return;
            }
            _familyBusy = true;
            _familyInlineError = null;
            ApplySubscription();
            ApplyPromoSection();
            try
            {
                var result = await _familyClient.MutateAsync(mutation, familyCode, _lifetime.Token);
                switch (result)
                {
                    case FamilyMutationResult.Success:
                        // The auth generation is captured before refresh; if it stays the same
                        // after the refresh, no new bootstrap was applied, so the change cannot be
                        // confirmed even though the server accepted it.
                        var mutationGeneration = _liveAuthGeneration;
                        await RefreshBootstrapAsync(AuthRefreshReason.Manual);
                        // The change also counts as unconfirmed when the refreshed role differs
                        // from the one the mutation should produce, e.g. Join should leave the
                        // device as Child.
                        if (_liveAuthGeneration == mutationGeneration || _bootstrap.Family?.Role != ExpectedFamilyRole(mutation))
                            _familyInlineError = "Изменение сохранено, но не удалось обновить состояние";
                        break;
                    case FamilyMutationResult.Rejected rejected:
                        _familyInlineError = FamilyErrorMessage(rejected.Error);
                        break;
                    case FamilyMutationResult.NetworkError:
                        _familyInlineError = "Не удалось выполнить действие. Проверьте соединение";
                        break;
                    default:
                        _familyInlineError = "Не удалось выполнить действие. Попробуйте позже";
                        break;
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            finally
            {
                _familyBusy = false;
                ApplySubscription();
                ApplyPromoSection();
            }
        }

        private static bool FamilyMutationAllowed(FamilyMutation mutation, FamilySnapshot? family)
        {
            var valid = family != null && family.Available;
            if (valid)
            {
                valid = mutation switch
                {
                    FamilyMutation.Enable or FamilyMutation.Join => family.Role == FamilyRole.Classic,
                    FamilyMutation.Disable => family.Role == FamilyRole.Root,
                    FamilyMutation.Leave => family.Role == FamilyRole.Child,
                    _ => false,
                };
            }
            return valid;
        }

        private static FamilyRole ExpectedFamilyRole(FamilyMutation mutation) => mutation switch
        {
            FamilyMutation.Enable => FamilyRole.Root,
            FamilyMutation.Join => FamilyRole.Child,
            FamilyMutation.Disable or FamilyMutation.Leave => FamilyRole.Classic,
            _ => throw new ArgumentOutOfRangeException(nameof(mutation)),
        };

        private static string FamilyErrorMessage(string? error) => error switch
        {
            "family_code_invalid" or "family_inactive" => "Код недействителен или семейная подписка отключена",
            "family_limit_reached" => "Достигнут лимит устройств",
            "family_self_join_forbidden" => "Нельзя подключить устройство к собственной подписке",
            "family_access_not_convertible" => "Текущую подписку нельзя переключить",
            "already_family_root" or "not_family_root" or "already_family_child" or
                "family_state_invalid" or "not_family_child" or "device_not_found" => "Состояние подписки изменилось. Обновите данные",
            _ => "Не удалось выполнить действие. Попробуйте позже",
        };

        /// <summary>
        /// Hidden servers are filtered out; a null server list gives an empty list.
        /// </summary>
        private IReadOnlyList<VpnServer> VisibleServers =>
            _bootstrap.Servers?.Where(server => !_serverVisibilitySettings.IsHidden(server.Key)).ToArray()
            ?? Array.Empty<VpnServer>();

        /// <summary>
        /// Null when the selected server is hidden or absent.
        /// </summary>
        private VpnServer? SelectedServer =>
            VisibleServers.FirstOrDefault(server => server.Key == _selectedServerKey);

        /// <summary>
        /// Start is allowed only after a probe has reported Reachable; an unprobed server counts as
        /// unavailable.
        /// </summary>
        private bool IsServerStartAvailable(VpnServer? server) =>
            server != null
            && _serverProbeResults.TryGetValue(server.Key, out var result)
            && result is ServerProbeResult.Reachable;

        /// <summary>
        /// Health checks run only while the bootstrap is Ready and the tunnel is Connected.
        /// </summary>
        private bool ShouldRunHealthChecks =>
            _bootstrap.State == BootstrapState.Ready
            && _connectionStateMachine.CurrentState == VpnConnectionState.Connected;

        /// <summary>
        /// Operator precedence matters here: `is` patterns bind tighter than `&amp;&amp;`, so this
        /// reads as (bootstrap Ready or NoAccess) and (connection Disconnected or
        /// Error). Probes own the server list only while no tunnel is up; once connected, health
        /// checks take over.
        /// </summary>
        private bool IsServerProbeOwnerState =>
            _bootstrap.State is BootstrapState.Ready or BootstrapState.NoAccess
            && _connectionStateMachine.CurrentState is VpnConnectionState.Disconnected or VpnConnectionState.Error;

        private bool ShouldRunServerProbes => !_wasBackgrounded && IsServerProbeOwnerState;

        private void UpdateServerProbeLifecycle()
        {
            UpdateHealthCheckLifecycle();
            if (!ShouldRunServerProbes)
            {
                // While backgrounded in an otherwise probing state, the running probe loop is kept
                // alive and only pulsed, so returning to the foreground resumes it without losing
                // results or restarting the cycle.
                if (_wasBackgrounded && IsServerProbeOwnerState)
                {
                    _serverProbeSchedule.Pulse();
                    return;
                }
                // Leaving the probe-owning state tears everything down: the token stops the loop,
                // measuring markers are cleared so no server stays shown as "measuring", and the
                // probe host is stopped.
                _serverProbeLifetime?.Cancel();
                _serverProbeLifetime = null;
                _measuringServerKeys.Clear();
                _singBoxProbeHost.StopAsync();
                return;
            }
            // A non-null lifetime means a loop is already running; starting a second one would
            // probe twice in parallel.
            if (_serverProbeLifetime != null) return;
            // Any immediate full-run request from a previous loop is dropped, because a fresh loop
            // starts with a full pass anyway.
            Interlocked.Exchange(ref _serverImmediateFullPending, 0);
            // Linked to the window lifetime, so closing the window also ends the loop even if this
            // lifetime is never cancelled directly.
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _serverProbeLifetime = lifetime;
            RunServerProbesAsync(lifetime);
        }

        private void UpdateHealthCheckLifecycle()
        {
            if (!ShouldRunHealthChecks)
            {
                _healthCheckLifetime?.Cancel();
                _healthCheckLifetime = null;
                // When recovery is running without a tunnel, it outlives the health-check loop and
                // is left alone; otherwise it is tied to the connected state and stops with it.
                if (!_recoveryWithoutTunnel)
                    CancelActiveHealthRecovery();
                return;
            }
            if (_healthCheckLifetime != null) return;
            Interlocked.Exchange(ref _healthImmediateFullPending, 0);
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _healthCheckLifetime = lifetime;
            RunHealthChecksAsync(lifetime);
        }

        private async Task RunHealthChecksAsync(CancellationTokenSource lifetime)
        {
            try
            {
                await _healthCheckController.RunAsync(
                    NextHealthProbeBatch,
                    _singBoxProcessController.ProbeDiagnosticAsync,
                    keys => DispatcherQueue.TryEnqueue(() =>
                    {
                        // Callbacks are marshalled to the UI thread and may arrive after this loop
                        // was replaced or stopped; comparing against the captured lifetime drops
                        // stale updates from an old loop.
                        if (_healthCheckLifetime != lifetime) return;
                        _measuringServerKeys.Clear();
                        _measuringServerKeys.UnionWith(keys);
                        UpdateProbePresentation(keys);
                    }),
                    (key, result) => DispatcherQueue.TryEnqueue(() =>
                    {
                        if (_healthCheckLifetime != lifetime) return;
                        _measuringServerKeys.Remove(key);
                        _serverProbeResults[key] = result;
                        UpdateProbePresentation([key]);
                        // Only the selected server's result drives recovery: a reachable result
                        // ends any recovery, anything else starts one bound to this loop's
                        // lifetime.
                        if (key != _selectedServerKey) return;
                        if (result is ServerProbeResult.Reachable)
                            CancelActiveHealthRecovery();
                        else
                            StartActiveHealthRecovery(lifetime);
                    }),
                    batch => DispatcherQueue.TryEnqueue(() => OnHealthBatchCompleted(lifetime, batch)),
                    HasImmediateHealthBatch,
                    _healthCheckSchedule,
                    () => _healthCheckLifetime != lifetime,
                    lifetime.Token);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The finally block only clears shared state if this loop is still the current
                // one; a newer loop may already own the field and must not be reset.
                if (_healthCheckLifetime == lifetime)
                {
                    _healthCheckLifetime = null;
                    ClearPendingHealthDiscovery();
                }
                // The loop owns its CancellationTokenSource and disposes it on every exit path,
                // including cancellation.
                lifetime.Dispose();
            }
        }
    }
}
