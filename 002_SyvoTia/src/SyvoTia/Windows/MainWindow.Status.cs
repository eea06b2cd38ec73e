/*
 * Turns a VPN connection status and the server-list load state into the main window's status text,
 * colours, shield flag, pulse and gear animations, and control enablement, and handles showing or
 * hiding servers from the settings cards. Status events are queued onto the window's dispatcher
 * and applied by ApplyStatus, which recomputes everything on each call and also restarts the probe
 * lifecycle and the server card rendering. A settings card click changes server visibility and
 * resets that server's probe state, and may move the selection to the first visible server. If the
 * hidden server was selected while connected, it reconnects to that server and refreshes the
 * status before and after the awaited reconnect.
 */
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;
using SyvoTia.Windows.Probe;
using SyvoTia.Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.UI;

namespace SyvoTia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the latency badge for one server card. Checks run in a fixed order: an in-progress
    /// measurement wins over any stored result, then a reachable result, then an unavailable one,
    /// and with no result a plain ring is shown.
    /// </summary>
    private FrameworkElement CreateProbeIndicator(VpnServer server)
    {
        var measuring = _measuringServerKeys.Contains(server.Key);
        var result = _serverProbeResults.GetValueOrDefault(server.Key);
        if (measuring)
        {
            return new ProgressRing
            {
                IsActive = true,
                Width = 16,
                Height = 16,
                Foreground = new SolidColorBrush(Muted),
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        if (result is ServerProbeResult.Reachable r)
        {
            // Bounds are compared as strict below green and inclusive at yellow, so an RTT exactly
            // equal to YellowRttUpperBoundMs is still yellow and only larger values turn red.
            var color = r.RttMs < ServerProbeConfig.GreenRttUpperBoundMs
                ? ColorHelper.FromArgb(255, 51, 212, 99)
                : r.RttMs <= ServerProbeConfig.YellowRttUpperBoundMs
                    ? ColorHelper.FromArgb(255, 250, 204, 51)
                    : ColorHelper.FromArgb(255, 230, 77, 77);
            var probeStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            probeStack.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(color) });
            probeStack.Children.Add(new TextBlock { Text = $"{r.RttMs} мс", Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 201, 216, 250)), FontSize = 12 });
            return probeStack;
        }
        if (result is ServerProbeResult.Unavailable)
        {
            return new TextBlock
            {
                Text = "—",
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 230, 77, 77)),
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        // Measuring already returned above, so this ring spins only when ShouldRunServerProbes is
        // true and otherwise sits idle as a placeholder.
        return new ProgressRing
        {
            IsActive = measuring || ShouldRunServerProbes,
            Width = 16,
            Height = 16,
            Foreground = new SolidColorBrush(Muted),
            VerticalAlignment = VerticalAlignment.Center
        };
    }
    /// <summary>
    /// Toggles a server's hidden flag from its settings card, whose Button Tag holds the server
    /// key. Clicks are ignored while a connect or disconnect is in flight and for keys no longer
    /// present in the bootstrap server list.
    /// </summary>
    private async void SettingsServerCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key } || _connectionStateMachine.CurrentState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting)
        {
            return;
        }
        var server = _bootstrap.Servers?.FirstOrDefault(candidate => candidate.Key == key);
        if (server is null)
        {
            return;
        }
        var currentlyHidden = _serverVisibilitySettings.IsHidden(key);
        // Hiding is refused when it would leave no visible server. For example, with one visible
        // server, clicking it shows the feedback text and changes nothing. Unhiding is always
        // allowed.
        if (!currentlyHidden && VisibleServers.Count <= 1)
        {
            ServerVisibilityFeedbackTextBlock.Text = "Нужен хотя бы один активный сервер";
            ServerVisibilityFeedbackTextBlock.Visibility = Visibility.Visible;
            return;
        }
        ServerVisibilityFeedbackTextBlock.Visibility = Visibility.Collapsed;
        _serverVisibilitySettings.SetHidden(key, !currentlyHidden);
        // The generation counter is bumped atomically. Health discovery is invalidated and this
        // server's probe result, measuring flag and the shared probe lifetime are dropped, so
        // probing starts over for the changed server set.
        Interlocked.Increment(ref _probeCatalogGeneration);
        InvalidateHealthDiscovery();
        _serverProbeResults.Remove(key);
        _measuringServerKeys.Remove(key);
        _serverProbeLifetime?.Cancel();
        _serverProbeLifetime = null;
        // Read after SetHidden, so the replacement is chosen from the server set after the change.
        var replacement = VisibleServers.FirstOrDefault();
        // The selection moves only when the server just hidden was the selected one and another
        // visible server exists.
        if (!currentlyHidden && key == _selectedServerKey && replacement is not null)
        {
            // A live reconnect needs an established connection, a ready bootstrap and a non-empty
            // UUID. Otherwise only the selection key changes and the common refresh below runs.
            if (_connectionStateMachine.CurrentState == VpnConnectionState.Connected &&
                _bootstrap.State == BootstrapState.Ready &&
                _bootstrap.XrayUuid is { Length: > 0 } uuid)
            {
                _selectedServerKey = replacement.Key;
                RenderServerCards();
                UpdateSettingsServerCardVisibility(server);
                ApplyStatus(_connectionStateMachine.CurrentStatus, rebuildSettingsServerCards: true);
                // Stays set only for the duration of the awaited reconnect, and the finally block
                // clears it whether ReconnectAsync completes or throws.
                _pendingReconnectServerKey = replacement.Key;
                try
                {
                    await _singBoxProcessController.ReconnectAsync(
                        new VpnConnectionSnapshot(replacement, uuid, _uiState.RoutingMode),
                        VisibleServers);
                }
                catch
                {
                }
                finally
                {
                    _pendingReconnectServerKey = null;
                    ApplyStatus(_connectionStateMachine.CurrentStatus, rebuildSettingsServerCards: false);
                }
                // Returns early, but the ApplyStatus calls on this path already run
                // UpdateServerProbeLifecycle.
                return;
            }
            _selectedServerKey = replacement.Key;
        }
        RenderServerCards();
        UpdateSettingsServerCardVisibility(server);
        ApplyStatus(_connectionStateMachine.CurrentStatus, rebuildSettingsServerCards: false);
        UpdateServerProbeLifecycle();
    }
    /// <summary>
    /// Walks up the visual tree from the event source and returns the first string Tag it finds, so
    /// a click on a child element still resolves to its card's key. Returns null at the tree root.
    /// </summary>
    private static string? FindServerKey(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is FrameworkElement element && element.Tag is string key)
            {
                return key;
            }
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }
    /// <summary>
    /// Status may arrive off the UI thread, so it is queued onto the dispatcher. The TryEnqueue
    /// result is discarded, so a rejected enqueue drops that update.
    /// </summary>
    private void OnVpnStatusChanged(object? sender, VpnConnectionStatus status)
    {
        _ = DispatcherQueue.TryEnqueue(() => ApplyStatus(status));
    }
    private void ApplyStatus(VpnConnectionStatus status, bool rebuildSettingsServerCards = true)
    {
        // Because && binds tighter than ||, this reads as health recovery while connected, or
        // recovery without a tunnel. Either way the UI shows Connecting while the real state stays
        // separate.
        var recovering = _activeHealthRecovering && status.State == VpnConnectionState.Connected || _recoveryWithoutTunnel;
        var visibleState = recovering ? VpnConnectionState.Connecting : status.State;
        var connected = status.State == VpnConnectionState.Connected;
        var controlsBusy = visibleState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting;
        UpdateSettingsGearAnimation(connected);
        // Covers every bootstrap state except Loading and Ready, including NoAccess, but the
        // access-action text and colour take precedence over the error text below.
        var bootstrapUnavailable = _bootstrap.State is not (BootstrapState.Loading or BootstrapState.Ready);
        var showAccessAction = _bootstrap.State == BootstrapState.NoAccess;
        var accessActionText = string.IsNullOrWhiteSpace(_bootstrap.Email) ? "Требуется регистрация" : "Продлить подписку";
        // Text precedence is access action, then bootstrap error, then recovery, then the sing-box
        // failure message for Error, then the Disconnected text, and last the status's own display
        // text.
        StatusTextBlock.Text = showAccessAction
            ? accessActionText
            : bootstrapUnavailable
                ? BootstrapText()
                : recovering
                    ? "Подключение…"
                    : status.State == VpnConnectionState.Error && _singBoxProcessController.LastFailureMessage is { Length: > 0 } failureMessage
                        ? failureMessage
                        : status.State == VpnConnectionState.Disconnected ? "Отключено" : status.DisplayText;
        StatusTextBlock.Foreground = new SolidColorBrush(showAccessAction
            ? ColorHelper.FromArgb(255, 250, 204, 51)
            : bootstrapUnavailable
                ? ColorHelper.FromArgb(255, 230, 77, 77)
                : visibleState switch
            {
                VpnConnectionState.Connected => ColorHelper.FromArgb(255, 51, 212, 99),
                VpnConnectionState.Connecting or VpnConnectionState.Disconnecting => ColorHelper.FromArgb(255, 250, 204, 51),
                VpnConnectionState.Error => ColorHelper.FromArgb(255, 230, 77, 77),
                _ => Muted
            });
        // The action button reacts only in the NoAccess state, and its accessible name is cleared
        // otherwise.
        StatusActionButton.IsHitTestVisible = showAccessAction;
        StatusActionButton.IsEnabled = showAccessAction;
        AutomationProperties.SetName(StatusActionButton, showAccessAction ? accessActionText : string.Empty);
        ServerStatusTextBlock.Visibility = Visibility.Collapsed;
        ShieldServerCityTextBlock.Text = SelectedServer?.City ?? string.Empty;
        ShieldServerCityTextBlock.Visibility = !bootstrapUnavailable && SelectedServer is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Flag and inactive shield follow the real connected state rather than visibleState, so
        // during recovery the flag stays visible under a yellow accent.
        FlagPath.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        InactiveShield.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        ApplyShieldFlag(SelectedServer?.Country);
        var accent = visibleState == VpnConnectionState.Connected
            ? ColorHelper.FromArgb(255, 51, 212, 99)
            : visibleState is VpnConnectionState.Connecting or VpnConnectionState.Disconnecting
                ? ColorHelper.FromArgb(255, 250, 204, 51)
                : visibleState == VpnConnectionState.Error
                    ? ColorHelper.FromArgb(255, 230, 77, 77)
                    : ColorHelper.FromArgb(255, 102, 117, 255);
        ShieldRim.Stroke = new SolidColorBrush(accent);
        AccentStop.Color = accent;
        // Accent layers use their stronger glow only when truly connected and not recovering.
        SetAccentLayers(accent, connected && !recovering);
        // The pulse is stopped and, when connected or busy, the waves are reset and it restarts
        // from the beginning on every status change. Idle and error states leave it stopped.
        PulseStoryboard.Stop();
        if (connected || controlsBusy) { ResetPulseWaves(); PulseStoryboard.Begin(); }
        UpdateMoscowHint(status.State);
        UpdateSlider(visibleState);
        UpdateServerProbeLifecycle();
        SliderTrack.Opacity = IsToggleEnabled() ? 1.0 : 0.72;
        RenderServerCards();
        AutoSwitchRegionToggle.IsEnabled = !controlsBusy;
        ReconnectVpnToggle.IsEnabled = !controlsBusy;
        // Callers pass false when the settings cards need no rebuild, such as after a visibility
        // toggle.
        if (rebuildSettingsServerCards) RenderSettingsServerCards();
        _trayIcon?.Update(status.State, recovering);
    }
    /// <summary>
    /// Records the target state, then starts the timer only if it is not already running and the
    /// gear either must spin up or is still coasting above 0.05 deg/s. The tick baseline is set
    /// first so the first delta is measured from here.
    /// </summary>
    private void UpdateSettingsGearAnimation(bool connected)
    {
        _settingsGearConnected = connected;
        if (_settingsGearAnimationTimer.IsEnabled ||
            (!connected && Math.Abs(_settingsGearAngularVelocity) < 0.05))
        {
            return;
        }

        _settingsGearPreviousTick = Environment.TickCount64;
        _settingsGearAnimationTimer.Start();
    }
    private void SettingsGearAnimationTimer_Tick(object sender, object e)
    {
        var nowTicks = Environment.TickCount64;
        // Elapsed time is capped at 50 ms so a stalled UI thread cannot make the gear jump.
        var deltaSeconds = Math.Clamp((nowTicks - _settingsGearPreviousTick) / 1000.0, 0, 0.05);
        _settingsGearPreviousTick = nowTicks;
        var targetVelocity = _settingsGearConnected ? 36.0 : 0.0;
        var velocityDurationSeconds = _settingsGearConnected ? 1.2 : 0.9;
        // Velocity eases toward the target by the fraction of the blend duration that has elapsed.
        // For example, a 16 ms tick while connected gives a blend of about 0.0133, so from rest
        // the speed rises by about 0.48 toward 36 deg/s, which is one turn per 10 s.
        var velocityBlend = Math.Clamp(deltaSeconds / velocityDurationSeconds, 0, 1);
        _settingsGearAngularVelocity += (targetVelocity - _settingsGearAngularVelocity) * velocityBlend;
        // Velocity never goes negative, so the modulo keeps the angle in 0 to 360.
        _settingsGearRotation = (_settingsGearRotation + (_settingsGearAngularVelocity * deltaSeconds)) % 360;
        SettingsGearRotateTransform.Angle = _settingsGearRotation;
        // Once slowed below 0.05 deg/s after disconnecting, the speed snaps to zero and the timer
        // stops, so the update method can restart it later.
        if (!_settingsGearConnected && Math.Abs(_settingsGearAngularVelocity) < 0.05)
        {
            _settingsGearAngularVelocity = 0;
            _settingsGearAnimationTimer.Stop();
        }
    }
    private void ResetPulseWaves()
    {
        // The shield is put back at 1.10 scale, and each of the nine wave layers is hidden at 0.84
        // by 0.94 so the storyboard starts from a known frame.
        ShieldScale.ScaleX = ShieldScale.ScaleY = 1.10;
        foreach (var (wave, scale, sx, sy) in new[] { (WaveOneGlow, WaveOneGlowScale, .84, .94), (WaveOneSoft, WaveOneSoftScale, .84, .94), (WaveOne, WaveOneScale, .84, .94), (WaveTwoGlow, WaveTwoGlowScale, .84, .94), (WaveTwoSoft, WaveTwoSoftScale, .84, .94), (WaveTwo, WaveTwoScale, .84, .94), (WaveThreeGlow, WaveThreeGlowScale, .84, .94), (WaveThreeSoft, WaveThreeSoftScale, .84, .94), (WaveThree, WaveThreeScale, .84, .94) })
        { wave.Opacity = 0; scale.ScaleX = sx; scale.ScaleY = sy; }
    }
    /// <summary>
    /// Uses a bundled flag image when CountryFlag.AssetName returns one for the trimmed upper-case
    /// code. Otherwise it draws the flag with the six-stop gradient. For example, " fr " becomes
    /// "FR".
    /// </summary>
    private void ApplyShieldFlag(string? country)
    {
        var normalized = country?.Trim().ToUpperInvariant() ?? string.Empty;
        var asset = CountryFlag.AssetName(normalized);
        if (asset is not null)
        {
            FlagPath.Fill = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri($"ms-appx:///Assets/Flags/{asset}")),
                Stretch = Stretch.UniformToFill
            };
            return;
        }
        FlagPath.Fill = FlagGradient;
        // Only FR runs the gradient left to right for vertical stripes, and all others run top to
        // bottom.
        var vertical = normalized == "FR";
        FlagGradient.StartPoint = new Point(0, 0);
        FlagGradient.EndPoint = vertical ? new Point(1, 0) : new Point(0, 1);
        // Two bands: stops one and two are white over 0 to 0.5, and stops three to six are red
        // from 0.5 to 1, with the spare stops parked at 1.
        if (normalized == "PL")
        {
            var white = ColorHelper.FromArgb(255, 255, 255, 255);
            var red = ColorHelper.FromArgb(255, 220, 20, 60);
            FlagStopTwo.Color = FlagStopOne.Color = white;
            FlagStopFour.Color = FlagStopThree.Color = red;
            FlagStopFive.Color = FlagStopSix.Color = red;
            FlagStopOne.Offset = 0;
            FlagStopTwo.Offset = 0.5;
            FlagStopThree.Offset = 0.5;
            FlagStopFour.Offset = 1;
            FlagStopFive.Offset = FlagStopSix.Offset = 1;
            return;
        }

        // Pairs of stops only 0.001 apart give near-hard edges between three equal bands.
        FlagStopOne.Offset = 0;
        FlagStopTwo.Offset = 0.333;
        FlagStopThree.Offset = 0.334;
        FlagStopFour.Offset = 0.666;
        FlagStopFive.Offset = 0.667;
        FlagStopSix.Offset = 1;
        // A code with no asset and no case here, including a null country normalised to empty,
        // gets three identical colours and so a solid fill.
        var colors = normalized switch
        {
            "DE" => new[] { ColorHelper.FromArgb(255, 20, 20, 20), ColorHelper.FromArgb(255, 217, 35, 54), ColorHelper.FromArgb(255, 245, 199, 53) },
            "FR" => new[] { ColorHelper.FromArgb(255, 0, 85, 164), ColorHelper.FromArgb(255, 255, 255, 255), ColorHelper.FromArgb(255, 239, 65, 53) },
            "NL" => new[] { ColorHelper.FromArgb(255, 174, 28, 40), ColorHelper.FromArgb(255, 255, 255, 255), ColorHelper.FromArgb(255, 33, 70, 139) },
            "RU" => new[] { ColorHelper.FromArgb(255, 255, 255, 255), ColorHelper.FromArgb(255, 0, 57, 166), ColorHelper.FromArgb(255, 213, 43, 30) },
            _ => new[] { ColorHelper.FromArgb(255, 71, 101, 160), ColorHelper.FromArgb(255, 71, 101, 160), ColorHelper.FromArgb(255, 71, 101, 160) }
        };
        FlagStopTwo.Color = FlagStopOne.Color = colors[0];
        FlagStopFour.Color = FlagStopThree.Color = colors[1];
        FlagStopSix.Color = FlagStopFive.Color = colors[2];
    }
    /// <summary>
    /// Ready and any unlisted state map to an empty string.
    /// </summary>
    private string BootstrapText() => _bootstrap.State switch
    {
        BootstrapState.Loading => "Загрузка серверов…",
        BootstrapState.NoAccess => "Требуется регистрация",
        BootstrapState.LocalConfigurationError => "Локальная конфигурация не задана",
        BootstrapState.NetworkError => "Не удалось загрузить серверы",
        BootstrapState.ProtocolError => "Ошибка конфигурации серверов",
        _ => ""
    };
    /// <summary>
    /// Every wave stroke takes the accent. The ambient cores use alpha 64 when active and 42 when
    /// not for the inner core, and 34 or 20 for the outer, while their edges have alpha 0 so each
    /// glow fades out.
    /// </summary>
    private void SetAccentLayers(Color accent, bool active)
    {
        foreach (var wave in new[] { WaveOne, WaveTwo, WaveThree, WaveOneGlow, WaveTwoGlow, WaveThreeGlow, WaveOneSoft, WaveTwoSoft, WaveThreeSoft })
        { wave.Stroke = new SolidColorBrush(accent); }
        AmbientInnerCore.Color = ColorHelper.FromArgb(active ? (byte)64 : (byte)42, accent.R, accent.G, accent.B);
        AmbientInnerEdge.Color = ColorHelper.FromArgb(0, accent.R, accent.G, accent.B);
        AmbientOuterCore.Color = ColorHelper.FromArgb(active ? (byte)34 : (byte)20, accent.R, accent.G, accent.B);
        AmbientOuterEdge.Color = ColorHelper.FromArgb(0, accent.R, accent.G, accent.B);
    }
}
