/*
 * Runs the VPN connection side of the main window: it picks which servers each health probe batch
 * covers, escalates repeated failures of the selected server into a region switch or a
 * time-limited recovery, feeds background server probe results into the server cards, and handles
 * toggle, server selection, carousel dragging and subscription actions. Async work is tied to a
 * CancellationTokenSource, and each callback first checks with ReferenceEquals that this source is
 * still the one held in _healthCheckLifetime, _serverProbeLifetime or _recoveryLifetime. Work that
 * belongs to a replaced lifetime is dropped that way. Health batches also carry
 * _probeCatalogGeneration, so results for an older server list are ignored.
 */
using System.Media;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;
using SyvoTia.Windows.Probe;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using QRCoder;
using WinRT.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Windows.UI;

namespace SyvoTia.Windows;

public sealed partial class MainWindow
{
    private SyvoTia.Windows.Probe.HealthProbeBatch NextHealthProbeBatch()
    {
        // A queued failover discovery takes priority over periodic batches and is handed out once,
        // then cleared under the same lock that RequestHealthDiscovery uses to set it.
        lock (_healthBatchGate)
        {
            if (_pendingHealthDiscovery is { } pending)
            {
                _pendingHealthDiscovery = null;
                return pending;
            }
        }

        var servers = VisibleServers;
        var generation = Volatile.Read(ref _probeCatalogGeneration);
        // Interlocked.Exchange runs before the || check, so the immediate-full flag is consumed on
        // every call even when the window is in the foreground. A foreground window always probes
        // the whole catalog. A backgrounded one probes only the selected server.
        if (Interlocked.Exchange(ref _healthImmediateFullPending, 0) == 1 || !_wasBackgrounded)
        {
            return new SyvoTia.Windows.Probe.HealthProbeBatch(SyvoTia.Windows.Probe.HealthProbeBatchKind.FullCatalogPeriodic, servers, generation);
        }
        // If the selected key matches no visible server, the active batch is empty rather than
        // null.
        var selected = servers.FirstOrDefault(server => server.Key == _selectedServerKey);
        return new SyvoTia.Windows.Probe.HealthProbeBatch(
            SyvoTia.Windows.Probe.HealthProbeBatchKind.ActivePeriodic,
            selected is null ? [] : [selected],
            generation);
    }

    /// <summary>
    /// Only reads the two sources that NextHealthProbeBatch consumes, so calling it does not use up
    /// a pending batch.
    /// </summary>
    private bool HasImmediateHealthBatch()
    {
        lock (_healthBatchGate)
        {
            if (_pendingHealthDiscovery is not null) return true;
        }
        return Volatile.Read(ref _healthImmediateFullPending) == 1;
    }

    private void RequestHealthDiscovery()
    {
        // Discovery only matters for switching region, so nothing is queued when auto-switch is
        // off or health checks are stopped.
        if (!_vpnRecoverySettings.AutoSwitchRegion || !ShouldRunHealthChecks)
        {
            return;
        }

        lock (_healthBatchGate)
        {
            // At most one discovery is queued. A second request while one waits is dropped and
            // does not pulse the schedule again.
            if (_pendingHealthDiscovery is not null)
            {
                return;
            }

            // The selected server is left out because discovery looks for alternatives to it. The
            // batch is stamped with the catalog generation current at this moment.
            var servers = VisibleServers.Where(server => server.Key != _selectedServerKey).ToArray();
            _pendingHealthDiscovery = new SyvoTia.Windows.Probe.HealthProbeBatch(
                SyvoTia.Windows.Probe.HealthProbeBatchKind.FailoverDiscovery,
                servers,
                Volatile.Read(ref _probeCatalogGeneration));
        }
        // Pulse runs outside the lock so the scheduler can call NextHealthProbeBatch without
        // waiting on _healthBatchGate.
        _healthCheckSchedule.Pulse();
    }

    private void ClearPendingHealthDiscovery()
    {
        lock (_healthBatchGate)
        {
            _pendingHealthDiscovery = null;
        }
    }

    private void InvalidateHealthDiscovery()
    {
        ClearPendingHealthDiscovery();
        // A decision still waiting on discovery is abandoned so StartActiveHealthRecovery can
        // count failures again. A decision that already started bounded recovery
        // (_recoveryLifetime set) keeps its flag.
        if (_recoveryDecisionPending && _recoveryLifetime is null)
        {
            _recoveryDecisionPending = false;
        }
    }

    private void OnHealthBatchCompleted(CancellationTokenSource lifetime, SyvoTia.Windows.Probe.HealthProbeBatch batch)
    {
        // Results from a health loop that has since been replaced are ignored.
        if (!ReferenceEquals(_healthCheckLifetime, lifetime)) return;
        if (batch.CatalogGeneration != Volatile.Read(ref _probeCatalogGeneration))
        {
            // A discovery made stale by a catalog change will never resolve the pending decision,
            // so the flag is reset. Otherwise failure counting would stay blocked.
            if (batch.Kind == SyvoTia.Windows.Probe.HealthProbeBatchKind.FailoverDiscovery && _recoveryLifetime is null)
            {
                _recoveryDecisionPending = false;
            }
            return;
        }
        // Candidates are the batch's servers minus the selected one. For an ActivePeriodic batch,
        // which holds only the selected server, this set is empty.
        var candidateKeys = batch.Servers.Where(server => server.Key != _selectedServerKey)
            .Select(server => server.Key)
            .ToHashSet(StringComparer.Ordinal);
        if (batch.Kind == SyvoTia.Windows.Probe.HealthProbeBatchKind.FailoverDiscovery)
        {
            if (_recoveryLifetime is not null)
            {
                TryLateRecoveryFallback(candidateKeys);
            }
            else if (_recoveryDecisionPending)
            {
                // This discovery was requested by StartActiveHealthRecovery on the third failure,
                // so its results now decide between a fallback server and recovery.
                _ = ResolveConfirmedHealthLossAsync(lifetime, candidateKeys);
            }
        }
        else if (_recoveryLifetime is not null && _vpnRecoverySettings.AutoSwitchRegion)
        {
            if (batch.Kind == SyvoTia.Windows.Probe.HealthProbeBatchKind.FullCatalogPeriodic)
            {
                // A full-catalog batch during recovery can supply a fallback directly. An
                // active-only batch has no candidates, so a discovery is requested instead.
                TryLateRecoveryFallback(candidateKeys);
            }
            else
            {
                RequestHealthDiscovery();
            }
        }
    }

    private void StartActiveHealthRecovery(CancellationTokenSource healthLifetime)
    {
        // While a decision is pending, further failures are not counted, so one loss is resolved
        // only once.
        if (!ReferenceEquals(_healthCheckLifetime, healthLifetime) || _recoveryDecisionPending) return;
        _activeHealthFailureCount++;
        // Failure counts step as follows: 1 shows the recovering status, 2 only counts, and 3 or
        // more confirms the loss and starts a decision.
        if (_activeHealthFailureCount == 1)
        {
            _activeHealthRecovering = true;
            ApplyStatus(_connectionStateMachine.CurrentStatus, true);
        }
        if (_activeHealthFailureCount <= 2) return;
        _recoveryDecisionPending = true;
        if (_vpnRecoverySettings.AutoSwitchRegion)
        {
            RequestHealthDiscovery();
        }
        else
        {
            // Without auto-switch there is nothing to discover. An empty candidate set makes
            // EligibleFallback irrelevant, and the loss goes straight to stop or bounded recovery.
            _ = ResolveConfirmedHealthLossAsync(healthLifetime, new HashSet<string>(StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Resets all recovery state, including the failure count, the decision flag, any queued
    /// discovery and the running recovery.
    /// </summary>
    private void CancelActiveHealthRecovery()
    {
        _activeHealthFailureCount = 0;
        _recoveryDecisionPending = false;
        // The recovery is cleared before it is cancelled. The cancelled EndRecoveryAtDeadlineAsync
        // then sees a different _recoveryLifetime, skips StopAsync and its own state reset, and
        // only disposes the source.
        var recovery = _recoveryLifetime;
        _recoveryLifetime = null;
        var wasRecovering = _activeHealthRecovering || _recoveryWithoutTunnel;
        _activeHealthRecovering = false;
        _recoveryWithoutTunnel = false;
        ClearPendingHealthDiscovery();
        recovery?.Cancel();
        // The status is refreshed only when a recovering indicator was showing and the tunnel is
        // up.
        if (wasRecovering && _connectionStateMachine.CurrentState == VpnConnectionState.Connected)
        {
            ApplyStatus(_connectionStateMachine.CurrentStatus, true);
        }
    }

    /// <summary>
    /// Picks the reachable candidate with the lowest RTT, breaking ties by position in the
    /// bootstrap server list. For example, two candidates at 40 ms and 25 ms give the 25 ms server.
    /// A server with no probe result, or an unreachable one, is never chosen.
    /// </summary>
    private VpnServer? EligibleFallback(IReadOnlySet<string> candidateKeys) => VisibleServers
        .Where(server =>
            server.Key != _selectedServerKey &&
            candidateKeys.Contains(server.Key) &&
            _serverProbeResults.GetValueOrDefault(server.Key) is ServerProbeResult.Reachable)
        .OrderBy(server => ((ServerProbeResult.Reachable)_serverProbeResults[server.Key]).RttMs)
        .ThenBy(server => Array.IndexOf(_bootstrap.Servers?.ToArray() ?? [], server))
        .FirstOrDefault();

    private async Task ResolveConfirmedHealthLossAsync(CancellationTokenSource healthLifetime, IReadOnlySet<string> candidateKeys)
    {
        if (!ReferenceEquals(_healthCheckLifetime, healthLifetime)) return;
        // Resolution order: switch to a fallback if auto-switch finds one and the switch succeeds;
        // otherwise stop the tunnel when reconnecting is disabled; otherwise start bounded
        // recovery with the tunnel kept.
        var fallback = _vpnRecoverySettings.AutoSwitchRegion ? EligibleFallback(candidateKeys) : null;
        var switched = fallback is not null &&
            await TryRecoveryReconnectAsync(fallback, healthLifetime);
        if (switched) return;
        if (!_vpnRecoverySettings.ReconnectVpn)
        {
            // Stop failures are swallowed because this runs fire-and-forget and has no caller to
            // report to.
            try { await _singBoxProcessController.StopAsync(); }
            catch { }
            return;
        }

        BeginBoundedRecovery(false);
    }

    private async Task<bool> TryRecoveryReconnectAsync(VpnServer fallback, CancellationTokenSource lifetime)
    {
        var uuid = _bootstrap.XrayUuid;
        if (string.IsNullOrEmpty(uuid) || !ReferenceEquals(_healthCheckLifetime, lifetime)) return false;
        // Setting _pendingReconnectServerKey makes SelectServerAsync refuse user selections while
        // this switch is in flight.
        _pendingReconnectServerKey = fallback.Key;
        try
        {
            // The reconnect uses the app-wide token, not the health lifetime, so a restart of the
            // health loop does not abort a switch already under way.
            await _singBoxProcessController.ReconnectAsync(
                new VpnConnectionSnapshot(fallback, uuid, _uiState.RoutingMode),
                VisibleServers,
                _lifetime.Token);
            // A reconnect that returns without reaching Connected counts as failure, and the
            // selection stays unchanged.
            if (_connectionStateMachine.CurrentState != VpnConnectionState.Connected) return false;
            _selectedServerKey = fallback.Key;
            CancelActiveHealthRecovery();
            RenderServerCards();
            return true;
        }
        catch
        {
            // A thrown reconnect starts recovery in without-tunnel mode.
            // StartLateRecoveryFallbackAsync then uses StartAsync rather than ReconnectAsync.
            if (_vpnRecoverySettings.ReconnectVpn) BeginBoundedRecovery(true);
            return false;
        }
        finally
        {
            _pendingReconnectServerKey = null;
        }
    }

    private void BeginBoundedRecovery(bool withoutTunnel)
    {
        // Only one bounded recovery runs at a time. A second call does not change its mode.
        if (_recoveryLifetime is not null) return;
        _recoveryWithoutTunnel = withoutTunnel;
        _recoveryAttemptPending = false;
        // The recovery source is linked to the app lifetime so shutdown also ends the deadline
        // wait.
        var recovery = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _recoveryLifetime = recovery;
        _ = EndRecoveryAtDeadlineAsync(recovery);
        ApplyStatus(_connectionStateMachine.CurrentStatus, true);
    }

    private async Task EndRecoveryAtDeadlineAsync(CancellationTokenSource recovery)
    {
        try
        {
            // If the window expires with this recovery still current, the tunnel is stopped.
            // Cancellation from CancelActiveHealthRecovery or shutdown skips the stop.
            await Task.Delay(SyvoTia.Windows.Probe.HealthCheckConfig.RecoveryDuration, recovery.Token);
            if (!ReferenceEquals(_recoveryLifetime, recovery)) return;
            await _singBoxProcessController.StopAsync();
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // State is reset only when this recovery is still the current one, so a newer recovery
            // is not cleared. The source is disposed in every case.
            if (ReferenceEquals(_recoveryLifetime, recovery))
            {
                _recoveryLifetime = null;
                _activeHealthRecovering = false;
                _recoveryWithoutTunnel = false;
                _recoveryAttemptPending = false;
                _recoveryDecisionPending = false;
                _activeHealthFailureCount = 0;
            }
            recovery.Dispose();
        }
    }

    private async Task RunServerProbesAsync(CancellationTokenSource lifetime)
    {
        try
        {
            var servers = VisibleServers;
            var uuid = _bootstrap.XrayUuid;
            if (string.IsNullOrEmpty(uuid)) return;
            await _singBoxProbeHost.StartAsync(servers, uuid, lifetime.Token);
            // If probe lifetimes were swapped while the host was starting, this run exits. Its
            // finally sees that it is no longer current and does not stop the host the newer run
            // owns.
            if (!ReferenceEquals(_serverProbeLifetime, lifetime)) return;
            await _serverProbeController.RunAsync(
                () => VisibleServers,
                _singBoxProbeHost.ProbeAsync,
                keys => DispatcherQueue.TryEnqueue(() =>
                {
                    if (!ReferenceEquals(_serverProbeLifetime, lifetime)) return;
                    // The measuring set is replaced, not extended, with the keys passed to this
                    // callback.
                    _measuringServerKeys.Clear();
                    _measuringServerKeys.UnionWith(keys);
                    UpdateProbePresentation(keys);
                }),
                (key, result) => DispatcherQueue.TryEnqueue(() =>
                {
                    if (!ReferenceEquals(_serverProbeLifetime, lifetime)) return;
                    _measuringServerKeys.Remove(key);
                    _serverProbeResults[key] = result;
                    UpdateProbePresentation([key]);
                    // A new result can change whether the toggle is enabled, so the slider dims to
                    // 0.72 when it is not.
                    SliderTrack.Opacity = IsToggleEnabled() ? 1 : 0.72;
                }),
                keys => DispatcherQueue.TryEnqueue(() =>
                {
                    if (!ReferenceEquals(_serverProbeLifetime, lifetime)) return;
                    // Keys reported by this callback become the candidate set for a late fallback
                    // while recovery is running.
                    TryLateRecoveryFallback(keys.ToHashSet(StringComparer.Ordinal));
                }),
                () => ShouldRunServerProbes,
                () => Interlocked.Exchange(ref _serverImmediateFullPending, 0) == 1,
                _serverProbeSchedule,
                lifetime.Token);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the run that is still current clears the lifetime and stops the probe host. If
            // probes should still run, a credential is present and the app is alive,
            // UpdateServerProbeLifecycle is queued on the UI thread.
            if (ReferenceEquals(_serverProbeLifetime, lifetime))
            {
                _serverProbeLifetime = null;
                await _singBoxProbeHost.StopAsync();
                if (ShouldRunServerProbes && !string.IsNullOrEmpty(_bootstrap.XrayUuid) &&
                    !_lifetime.IsCancellationRequested)
                {
                    DispatcherQueue.TryEnqueue(UpdateServerProbeLifecycle);
                }
            }
            lifetime.Dispose();
        }
    }

    private void TryLateRecoveryFallback(IReadOnlySet<string> candidateKeys)
    {
        // A late fallback needs running recovery, no attempt already in flight, and auto-switch
        // on.
        if (_recoveryLifetime is null || _recoveryAttemptPending || !_vpnRecoverySettings.AutoSwitchRegion) return;
        var fallback = EligibleFallback(candidateKeys);
        if (fallback is null) return;
        // The flag is set before the async work starts, so batches arriving meanwhile do not
        // launch a second attempt.
        _recoveryAttemptPending = true;
        _ = StartLateRecoveryFallbackAsync(fallback, _recoveryLifetime);
    }

    private async Task StartLateRecoveryFallbackAsync(VpnServer fallback, CancellationTokenSource recovery)
    {
        try
        {
            var uuid = _bootstrap.XrayUuid;
            if (string.IsNullOrEmpty(uuid) || !ReferenceEquals(_recoveryLifetime, recovery)) return;
            // In without-tunnel mode the probe host is stopped before the tunnel starts, the same
            // order ToggleVpnAsync uses. Otherwise the live tunnel is reconnected.
            if (_recoveryWithoutTunnel)
            {
                await _singBoxProbeHost.StopAsync();
                await _singBoxProcessController.StartAsync(
                    new VpnConnectionSnapshot(fallback, uuid, _uiState.RoutingMode),
                    VisibleServers,
                    recovery.Token);
            }
            else
            {
                await _singBoxProcessController.ReconnectAsync(
                    new VpnConnectionSnapshot(fallback, uuid, _uiState.RoutingMode),
                    VisibleServers,
                    recovery.Token);
            }
            // Success is judged by the state machine, not by the call returning.
            // CancelActiveHealthRecovery then cancels the recovery this attempt ran under.
            if (_connectionStateMachine.CurrentState == VpnConnectionState.Connected)
            {
                _selectedServerKey = fallback.Key;
                CancelActiveHealthRecovery();
                RenderServerCards();
            }
        }
        catch { }
        finally
        {
            // Clearing the flag lets a later probe batch try another fallback while the recovery
            // window lasts.
            _recoveryAttemptPending = false;
        }
    }

    private void UpdateProbePresentation(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            // Settings indicators are rebuilt, not updated. The new one takes the old one's Grid
            // column, and the replacement only happens when the old indicator sits directly in a
            // Grid.
            if (_settingsProbeIndicators.TryGetValue(key, out var previous))
            {
                // Settings indicators look up servers in the full bootstrap list. Carousel cards
                // below look them up only among VisibleServers.
                var server = _bootstrap.Servers?.FirstOrDefault(server => server.Key == key);
                if (server is not null)
                {
                    var indicator = CreateProbeIndicator(server);
                    indicator.HorizontalAlignment = HorizontalAlignment.Right;
                    if (previous.Parent is Grid grid)
                    {
                        var column = Grid.GetColumn(previous);
                        grid.Children.Remove(previous);
                        Grid.SetColumn(indicator, column);
                        grid.Children.Add(indicator);
                        _settingsProbeIndicators[key] = indicator;
                    }
                }
            }

            if (_carouselServerCards.TryGetValue(key, out var card))
            {
                var server = VisibleServers.FirstOrDefault(server => server.Key == key);
                if (server is not null)
                {
                    var selected = server.Key == _selectedServerKey;
                    // A card is marked unavailable only while disconnected or in error, because
                    // only then would selecting it start a connection.
                    var unavailable = _connectionStateMachine.CurrentState is
                        VpnConnectionState.Disconnected or VpnConnectionState.Error &&
                        !IsServerStartAvailable(server);
                    // Opacity is 0.22 for an unavailable card, 1.0 for the selected one and 0.42
                    // for the rest.
                    card.Opacity = unavailable ? 0.22 : (selected ? 1.0 : 0.42);
                    if (_carouselUnavailableCrosses.TryGetValue(key, out var cross))
                    {
                        cross.Visibility = IsServerProbeUnavailable(server)
                            ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }
    }



    private async Task ToggleVpnAsync()
    {
        // In a bootstrap error state the toggle retries bootstrap instead of touching the tunnel.
        if (_bootstrap.State is BootstrapState.LocalConfigurationError or BootstrapState.NetworkError or BootstrapState.ProtocolError)
        {
            await RefreshBootstrapAsync(AuthRefreshReason.Manual);
            return;
        }

        // Clicks during a transition are ignored rather than queued.
        if (_connectionStateMachine.CurrentState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
        {
            return;
        }

        if (_bootstrap.State == BootstrapState.NoAccess)
        {
            // Without access, a live tunnel can still be turned off. Otherwise the click goes to
            // the access action.
            if (_connectionStateMachine.CurrentState == VpnConnectionState.Connected)
            {
                await _singBoxProcessController.StopAsync();
            }
            else
            {
                HandleAccessStatusAction();
            }
            return;
        }

        if (_bootstrap.State != BootstrapState.Ready)
        {
            return;
        }

        // Starting is blocked when the selected server cannot start. Stopping a connected tunnel
        // is not blocked by this check.
        if (_connectionStateMachine.CurrentState is VpnConnectionState.Disconnected or VpnConnectionState.Error &&
            !IsServerStartAvailable(SelectedServer))
        {
            return;
        }

        try
        {
            if (_connectionStateMachine.CurrentState == VpnConnectionState.Connected)
            {
                await _singBoxProcessController.StopAsync();
            }
            else if (SelectedServer is { } server)
            {
                var uuid = _bootstrap.XrayUuid;
                if (!string.IsNullOrEmpty(uuid))
                {
                    // The probe host is stopped before the tunnel starts.
                    await _singBoxProbeHost.StopAsync();
                    await _singBoxProcessController.StartAsync(
                        new VpnConnectionSnapshot(server, uuid, _uiState.RoutingMode),
                        VisibleServers);
                }
            }
        }
        catch
        {
        }
    }

    private async Task SelectServerAsync(string key)
    {
        // Selection is refused in other bootstrap states, for the current key, while any reconnect
        // is pending, and during a transition.
        if (_bootstrap.State is not (BootstrapState.Ready or BootstrapState.NoAccess) ||
            key == _selectedServerKey ||
            _pendingReconnectServerKey is not null ||
            _connectionStateMachine.CurrentState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
        {
            return;
        }

        var server = VisibleServers.FirstOrDefault(server => server.Key == key);
        if (server is null)
        {
            return;
        }

        // Start availability is checked only in Ready. In NoAccess a server can be selected
        // regardless.
        if (_bootstrap.State == BootstrapState.Ready && !IsServerStartAvailable(server))
        {
            return;
        }

        // When no tunnel is live, or access is missing, selecting only moves the highlight. No
        // reconnect happens.
        if (_bootstrap.State == BootstrapState.NoAccess ||
            _connectionStateMachine.CurrentState != VpnConnectionState.Connected)
        {
            _selectedServerKey = key;
            RenderServerCards();
            ApplyStatus(_connectionStateMachine.CurrentStatus, true);
            return;
        }

        if (string.IsNullOrEmpty(_bootstrap.XrayUuid))
        {
            return;
        }

        // The pending key blocks further selections and is shown by ApplyStatus until the
        // reconnect ends.
        _pendingReconnectServerKey = key;
        ApplyStatus(_connectionStateMachine.CurrentStatus, true);

        try
        {
            await _singBoxProcessController.ReconnectAsync(
                new VpnConnectionSnapshot(server, _bootstrap.XrayUuid!, _uiState.RoutingMode),
                VisibleServers);
            // The new key is adopted only if the reconnect reached Connected. Otherwise the
            // previous selection stays.
            if (_connectionStateMachine.CurrentState == VpnConnectionState.Connected)
            {
                _selectedServerKey = key;
                RenderServerCards();
            }
        }
        catch
        {
        }
        finally
        {
            // The pending key is cleared and the status refreshed whether the reconnect succeeded,
            // failed or threw.
            _pendingReconnectServerKey = null;
            ApplyStatus(_connectionStateMachine.CurrentStatus, true);
        }
    }

    private void ServerCarousel_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Only a left-button press starts a drag.
        if (!e.GetCurrentPoint(ServerCarouselScrollViewer).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _isCarouselDragging = true;
        _carouselPointerId = e.Pointer.PointerId;
        _carouselDragStartX = e.GetCurrentPoint(ServerCarouselScrollViewer).Position.X;
        _carouselScrollStartOffset = ServerCarouselScrollViewer.HorizontalOffset;
        // The server under the press is remembered, so a release without movement can select it as
        // a tap.
        _carouselPressedServerKey = FindServerKey(e.OriginalSource as DependencyObject);
        // Capturing the pointer keeps move and release events coming while the pointer leaves the
        // carousel.
        ServerCarouselScrollViewer.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void ServerCarousel_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isCarouselDragging || e.Pointer.PointerId != _carouselPointerId)
        {
            return;
        }

        var deltaX = e.GetCurrentPoint(ServerCarouselScrollViewer).Position.X - _carouselDragStartX;
        // The offset follows the pointer in the opposite direction, with animation disabled. A
        // start offset of 100 and a 30 px drag to the right give offset 70.
        ServerCarouselScrollViewer.ChangeView(_carouselScrollStartOffset - deltaX, null, null, true);
        e.Handled = true;
    }

    private async void ServerCarousel_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        await EndServerCarouselDragAsync(e, selectIfTapped: true);
    }

    private async void ServerCarousel_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        await EndServerCarouselDragAsync(e, selectIfTapped: false);
    }

    private async Task EndServerCarouselDragAsync(PointerRoutedEventArgs e, bool selectIfTapped)
    {
        // Events for a different pointer than the one that started the drag are ignored.
        if (!_isCarouselDragging || e.Pointer.PointerId != _carouselPointerId)
        {
            return;
        }

        var endX = e.GetCurrentPoint(ServerCarouselScrollViewer).Position.X;
        // Movement under 8 px counts as a tap. A 5 px wobble still selects, a 10 px move does not.
        var wasTap = Math.Abs(endX - _carouselDragStartX) < 8;
        var pressedKey = _carouselPressedServerKey;
        // Drag state is cleared before the selection is awaited, so new presses work while it
        // runs.
        _isCarouselDragging = false;
        _carouselPressedServerKey = null;
        ServerCarouselScrollViewer.ReleasePointerCapture(e.Pointer);
        e.Handled = true;

        // A cancelled pointer never selects, even when it barely moved.
        if (selectIfTapped && wasTap && pressedKey is not null)
        {
            await SelectServerAsync(pressedKey);
        }
    }

    private void SubscriptionStatus_Click(object sender, RoutedEventArgs e)
    {
        // With a valid subscription and Ready state this opens settings at the subscription.
        // Otherwise it falls back to the access action.
        if (HasValidSubscriptionSnapshot &&
            _bootstrap.State is BootstrapState.Ready)
        {
            OpenSettingsAtSubscription();
            return;
        }

        HandleAccessStatusAction();
    }

    private void StatusAction_Click(object sender, RoutedEventArgs e)
    {
        HandleAccessStatusAction();
    }

    private void HandleAccessStatusAction()
    {
        // Without a valid subscription snapshot the action does nothing.
        if (!HasValidSubscriptionSnapshot)
        {
            return;
        }

        // Checks run in order: a child member refreshes bootstrap; no access with registration
        // allowed opens registration; a known email starts renewal. If none match, nothing
        // happens.
        if (_bootstrap.Family?.Role == FamilyRole.Child)
        {
            _ = RefreshBootstrapAsync(AuthRefreshReason.Manual);
        }
        else if (_bootstrap.State == BootstrapState.NoAccess &&
                 CanRegister)
        {
            OpenRegistrationIfEligible(false);
        }
        else if (!string.IsNullOrWhiteSpace(_bootstrap.Email))
        {
            OnSubscriptionRenewalRequested();
        }
    }

    private async void OnSubscriptionRenewalRequested()
    {
        await BeginPaymentAsync(1);
    }
}
