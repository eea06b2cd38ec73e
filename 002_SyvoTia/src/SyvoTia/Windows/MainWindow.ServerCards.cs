/*
 * Keeps the main window's controls in step with bootstrap, connection and settings state: the
 * subscription status button, a timed hint shown over ShadowTLS connections, the settings panel
 * and its recovery toggles, the routing-mode segments, the tap-or-drag VPN slider, and the server
 * cards in the carousel and in settings. Each render method clears its panel together with the
 * dictionaries keyed by server key (_carouselServerCards, _carouselUnavailableCrosses,
 * _settingsServerCards, _settingsProbeIndicators), so those lookups only hold elements that are
 * currently shown. The hint's auto-hide timer lives in _moscowHintLifetime, a token source linked
 * to the window lifetime, and any show or hide cancels the pending one.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using SyvoTia.Windows.Bootstrap;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;
using SyvoTia.Windows.Probe;
using Windows.Storage.Pickers;
using System.Security.Cryptography;
using System.Text.Json;
using SyvoTia.Windows.UI;

namespace SyvoTia.Windows;

public sealed partial class MainWindow
{
    private void ApplyMainSubscriptionStatus()
    {
        // Account UI appears only once bootstrap has reached Ready or NoAccess; in any other state
        // the button is collapsed and its contents are left as they were.
        var accountAvailable = _bootstrap.State is BootstrapState.Ready or BootstrapState.NoAccess;
        SubscriptionStatusButton.Visibility = accountAvailable ? Visibility.Visible : Visibility.Collapsed;
        if (!accountAvailable)
        {
            return;
        }

        // Ready alone is not enough: a blank XrayUuid is treated like NoAccess and gets the
        // warning icon and text.
        var hasActiveAccess = _bootstrap.State == BootstrapState.Ready &&
                              !string.IsNullOrWhiteSpace(_bootstrap.XrayUuid);
        SubscriptionStatusIcon.Text = hasActiveAccess ? "✓" : "⚠";
        SubscriptionStatusIcon.Foreground = new SolidColorBrush(hasActiveAccess
            ? ColorHelper.FromArgb(0xCC, 0x33, 0xD4, 0x63)
            : ColorHelper.FromArgb(0xFF, 0xFF, 0xA0, 0x00));
        var emailMissing = string.IsNullOrWhiteSpace(_bootstrap.Email);
        // Active access with an expiry date adds the days-left phrase. Without access, a blank
        // email asks for registration and a present one asks for renewal.
        SubscriptionStatusTextBlock.Text = hasActiveAccess
            ? _bootstrap.ExpiresAt is { } expiresAt
                ? "Подписка активна · " + DaysLeftPhrase(expiresAt)
                : "Подписка активна"
            : emailMissing
                ? "Требуется регистрация"
                : "Продлить подписку";
        SubscriptionStatusTextBlock.Foreground = new SolidColorBrush(hasActiveAccess
            ? Colors.White
            : ColorHelper.FromArgb(0xFF, 0xFF, 0xA0, 0x00));
        SubscriptionStatusButton.IsEnabled = true;
        // When access is active the visible text describes status, so the accessible name
        // describes the button's action instead; otherwise the warning text doubles as the name.
        AutomationProperties.SetName(
            SubscriptionStatusButton,
            hasActiveAccess ? "Открыть настройки подписки" : SubscriptionStatusTextBlock.Text);
    }

    /// <summary>
    /// Builds the Russian days-left phrase with its plural rules. Examples: 21 gives mod100 21,
    /// last digit 1, so "Остался 21 день"; 12 falls in 11..14, so "Осталось 12 дней"; 111 has
    /// mod100 11, so it also takes "дней" and "Осталось".
    /// </summary>
    private static string DaysLeftPhrase(DateOnly expiresAt)
    {
        // Counts whole calendar days against today's UTC date, and a past expiry clamps to 0,
        // giving "Осталось 0 дней".
        var days = Math.Max(0, expiresAt.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber);
        var mod100 = days % 100;
        string noun;
        if (mod100 is >= 11 and <= 14)
        {
            noun = "дней";
        }
        else
        {
            noun = (days % 10) switch
            {
                1 => "день",
                2 or 3 or 4 => "дня",
                _ => "дней"
            };
        }

        // The singular verb pairs only with the singular noun. Excluding mod100 11 matches the
        // 11..14 rule above, since 11 is the only value in that range that ends in 1.
        var verb = days % 10 == 1 && mod100 != 11 ? "Остался" : "Осталось";
        return $"{verb} {days} {noun}";
    }

    private void UpdateMoscowHint(VpnConnectionState state)
    {
        // The hint applies only while Connected to a selected server whose transport is
        // ShadowTlsTransport.
        var visible = state == VpnConnectionState.Connected &&
                      SelectedServer?.Transport is ShadowTlsTransport;
        if (!visible)
        {
            // Clearing the remembered key means a later connection to the same ShadowTLS server
            // shows the hint again.
            _hintedShadowTlsServerKey = null;
            HideMoscowHint();
            return;
        }

        // Show the hint once per connected ShadowTLS server.
        if (_hintedShadowTlsServerKey == _selectedServerKey)
        {
            return;
        }

        _hintedShadowTlsServerKey = _selectedServerKey;
        ShowMoscowHint();
    }

    private void ShowMoscowHint()
    {
        // Cancels the previous auto-hide timer so its delay cannot fade out this new showing
        // early.
        _moscowHintLifetime?.Cancel();
        // No From value is set, so the fade starts from the current opacity, including one left
        // partway by a running hide.
        var fade = new DoubleAnimation
        {
            To = 1,
            Duration = new Duration(TimeSpan.FromSeconds(1.2))
        };
        Storyboard.SetTarget(fade, MoscowHintTextBlock);
        Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
        var storyboard = new Storyboard();
        storyboard.Children.Add(fade);
        storyboard.Begin();

        // Linked to the window's _lifetime, so ending that lifetime also cancels the pending hide.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _moscowHintLifetime = lifetime;
        // Fire-and-forget: cancellation is caught inside, and the task disposes the source it is
        // given.
        _ = HideMoscowHintAfterDelayAsync(lifetime);
    }

    private async Task HideMoscowHintAfterDelayAsync(CancellationTokenSource lifetime)
    {
        try
        {
            // Waits 4 seconds. Cancelling from ShowMoscowHint or HideMoscowHint throws
            // OperationCanceledException here, which is swallowed.
            await Task.Delay(TimeSpan.FromSeconds(4), lifetime.Token);
            if (!lifetime.IsCancellationRequested)
            {
                // The hide is queued on the window's dispatcher queue rather than run directly.
                DispatcherQueue.TryEnqueue(HideMoscowHint);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if it still holds this source, because a newer ShowMoscowHint
            // may already have stored its own. Disposal happens only here; the show and hide paths
            // just cancel.
            if (ReferenceEquals(_moscowHintLifetime, lifetime))
            {
                _moscowHintLifetime = null;
            }

            lifetime.Dispose();
        }
    }

    private void HideMoscowHint()
    {
        // Detaches the field before cancelling, so the cancelled task's finally block sees a
        // different reference and leaves the field alone.
        var lifetime = _moscowHintLifetime;
        _moscowHintLifetime = null;
        lifetime?.Cancel();
        var fade = new DoubleAnimation
        {
            To = 0,
            Duration = new Duration(TimeSpan.FromSeconds(1.2))
        };
        Storyboard.SetTarget(fade, MoscowHintTextBlock);
        Storyboard.SetTargetProperty(fade, nameof(UIElement.Opacity));
        var storyboard = new Storyboard();
        storyboard.Children.Add(fade);
        storyboard.Begin();
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsAtSubscription();
    }

    private void OpenSettingsAtSubscription()
    {
        SettingsPanel.Visibility = Visibility.Visible;
        OpenSettingsButton.Visibility = Visibility.Collapsed;
        // Queued so the scroll runs after the panel has been made visible; vertical offset 0 is
        // the top of the settings content.
        DispatcherQueue.TryEnqueue(
            () => SettingsScrollViewer.ChangeView(null, 0, null, disableAnimation: false));
    }

    private void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
        OpenSettingsButton.Visibility = Visibility.Visible;
    }

    private void AutoSwitchRegionToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // The new value is stored before the pending-decision check below.
        _vpnRecoverySettings.SetAutoSwitchRegion(AutoSwitchRegionToggle.IsOn);

        // Turning auto-switch off while a recovery decision is pending, no recovery is running and
        // a health-check lifetime exists drops the pending discovery. It then resolves the
        // confirmed health loss straight away, passing that lifetime and a new empty ordinal
        // string set.
        if (!AutoSwitchRegionToggle.IsOn &&
            _recoveryDecisionPending &&
            _recoveryLifetime is null &&
            _healthCheckLifetime is { } checkLifetime)
        {
            ClearPendingHealthDiscovery();
            _ = ResolveConfirmedHealthLossAsync(checkLifetime, new HashSet<string>(StringComparer.Ordinal));
        }
    }

    private void ReconnectVpnToggle_Toggled(object sender, RoutedEventArgs e)
    {
        _vpnRecoverySettings.SetReconnectVpn(ReconnectVpnToggle.IsOn);
    }

    private void LocalMode_Click(object sender, RoutedEventArgs e)
    {
        _uiState.RoutingMode = VpnRoutingMode.Local;
    }

    private void FullMode_Click(object sender, RoutedEventArgs e)
    {
        _uiState.RoutingMode = VpnRoutingMode.Full;
    }

    private void OnRoutingModeChanged(object? sender, EventArgs e)
    {
        ApplyRoutingMode();
    }

    private void ApplyRoutingMode()
    {
        // Highlighting swaps between the segments: the chosen one gets the blue background and
        // white text, the other a transparent background and pale text.
        var isLocal = _uiState.RoutingMode == VpnRoutingMode.Local;

        LocalModeSegment.Background = new SolidColorBrush(
            isLocal ? ColorHelper.FromArgb(0xFF, 0x3B, 0x82, 0xF6) : Colors.Transparent);
        FullModeSegment.Background = new SolidColorBrush(
            isLocal ? Colors.Transparent : ColorHelper.FromArgb(0xFF, 0x3B, 0x82, 0xF6));

        LocalModeText.Foreground = new SolidColorBrush(
            isLocal ? Colors.White : ColorHelper.FromArgb(0xFF, 0xBF, 0xD0, 0xF6));
        FullModeText.Foreground = new SolidColorBrush(
            isLocal ? ColorHelper.FromArgb(0xFF, 0xBF, 0xD0, 0xF6) : Colors.White);

        RoutingModeDescriptionTextBlock.Text = isLocal
            ? "Сайты в России (.ru, .рф и др.) открываем без ВПН"
            : "Весь трафик полностью через ВПН";
    }

    private async void Shield_Tapped(object sender, TappedRoutedEventArgs e) => await ToggleVpnAsync();

    private async void Slider_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // A tap during a drag is ignored, so one gesture cannot toggle twice. The drag decides the
        // outcome in Slider_ManipulationCompleted.
        if (!_isDragging)
        {
            await ToggleVpnAsync();
        }
    }

    private void Slider_ManipulationStarted(object sender, ManipulationStartedRoutedEventArgs e)
    {
        _isDragging = true;
        // Deltas are cumulative, so the thumb's position at drag start is kept as the base.
        _dragStartOffset = SliderThumbTransform.X;
    }

    private void Slider_ManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        if (IsToggleEnabled())
        {
            // The thumb follows the finger only while toggling is allowed, clamped between 0 and
            // SliderTravel.
            SliderThumbTransform.X = Math.Clamp(
                _dragStartOffset + e.Cumulative.Translation.X,
                0,
                SliderTravel);
        }
    }

    private async void Slider_ManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        _isDragging = false;
        if (!IsToggleEnabled())
        {
            return;
        }

        // A thumb at or past SliderMiddle means "on". If that disagrees with whether the state is
        // Connected, the VPN is toggled; otherwise UpdateSlider snaps the thumb back to match the
        // current state.
        var movedPastMiddle = SliderThumbTransform.X >= SliderMiddle;
        if (movedPastMiddle != (_connectionStateMachine.CurrentState == VpnConnectionState.Connected))
        {
            await ToggleVpnAsync();
        }
        else
        {
            UpdateSlider(_connectionStateMachine.CurrentState);
        }
    }

    private bool IsToggleEnabled()
    {
        var state = _connectionStateMachine.CurrentState;
        // Never enabled while Connecting or Disconnecting. With Ready, it allows disconnecting, or
        // connecting when the selected server can start. With NoAccess, it only allows
        // disconnecting an existing connection.
        return state is not VpnConnectionState.Connecting
                   and not VpnConnectionState.Disconnecting &&
               ((_bootstrap.State == BootstrapState.Ready &&
                 (_connectionStateMachine.CurrentState == VpnConnectionState.Connected ||
                  IsServerStartAvailable(SelectedServer))) ||
                (_bootstrap.State == BootstrapState.NoAccess &&
                 _connectionStateMachine.CurrentState == VpnConnectionState.Connected));
    }

    private void RenderServerCards()
    {
        // The lookup dictionaries are cleared along with the panel, so they never point at removed
        // cards.
        ServerCardsPanel.Children.Clear();
        _carouselServerCards.Clear();
        _carouselUnavailableCrosses.Clear();
        var visibleServers = VisibleServers;
        var serversLoaded = _bootstrap.State is BootstrapState.Ready or BootstrapState.NoAccess &&
                            visibleServers.Count > 0;
        // Fewer than 5 servers, or a single placeholder card, are centred. With 5 or more, the row
        // is left-aligned so it scrolls from the start.
        var compactCarousel = serversLoaded && visibleServers.Count < 5;
        var centralizeCarousel = compactCarousel || !serversLoaded;
        ServerCardsPanel.HorizontalAlignment = centralizeCarousel
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Left;
        ServerCarouselScrollViewer.HorizontalContentAlignment = centralizeCarousel
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Left;

        // Loading gets its own placeholder. Other states, or a load with no visible servers, show
        // BootstrapText() instead.
        if (_bootstrap.State == BootstrapState.Loading)
        {
            ServerCardsPanel.Children.Add(Card("Загрузка серверов…", null, enabled: false));
            return;
        }

        if (!serversLoaded)
        {
            ServerCardsPanel.Children.Add(Card(BootstrapText(), null, enabled: false));
            return;
        }

        foreach (var server in visibleServers)
        {
            ServerCardsPanel.Children.Add(Card(server.City, server, enabled: true));
        }
    }

    private Border Card(string title, VpnServer? server, bool enabled)
    {
        // Placeholder cards pass a null server, but enabled is false for them, so their opacity is
        // 0.7 whatever this comparison gives.
        var selected = server?.Key == _selectedServerKey;
        // Unavailability is judged only while Disconnected or Error; during other states no card
        // is dimmed for it.
        var unavailable = server is not null &&
                          _connectionStateMachine.CurrentState is VpnConnectionState.Disconnected or VpnConnectionState.Error &&
                          !IsServerStartAvailable(server);
        // Opacity precedence: disabled 0.7, then unavailable 0.22, then selected 1.0, and every
        // other server card 0.42.
        var opacity = !enabled ? 0.7 :
                      unavailable ? 0.22 :
                      selected ? 1.0 :
                      0.42;
        var border = new Border
        {
            Padding = new Thickness(6, 3, 6, 5),
            Opacity = opacity
        };
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        if (server is not null)
        {
            var flagSlot = new Grid { Width = 62, Height = 35 };
            flagSlot.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, 62, 35) },
                Child = CountryFlag.Create(server.Country, 62, 35)
            });
            // The cross overlay is always built and stored by server key. Its visibility comes
            // from the latest probe result rather than from IsServerStartAvailable.
            var cross = new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(0x8C, 0, 0, 0)),
                CornerRadius = new CornerRadius(5)
            };
            cross.Child = new TextBlock
            {
                Text = "×",
                FontSize = 31,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(0xEB, 0xE6, 0x4D, 0x4D)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0)
            };
            cross.Visibility = IsServerProbeUnavailable(server) ? Visibility.Visible : Visibility.Collapsed;
            flagSlot.Children.Add(cross);
            _carouselUnavailableCrosses[server.Key] = cross;
            panel.Children.Add(flagSlot);
        }
        border.Child = panel;
        // Only real server cards get a Tag and an entry in _carouselServerCards; placeholders stay
        // untracked.
        if (enabled && server is not null)
        {
            border.Tag = server.Key;
            _carouselServerCards[server.Key] = border;
        }
        return border;
    }

    /// <summary>
    /// Unlike the carousel, which uses VisibleServers, this list shows every bootstrap server, with
    /// hidden ones dimmed to 0.25.
    /// </summary>
    private void RenderSettingsServerCards()
    {
        SettingsServerCardsPanel.Children.Clear();
        _settingsServerCards.Clear();
        _settingsProbeIndicators.Clear();

        if (_bootstrap.State == BootstrapState.Loading)
        {
            SettingsServerCardsPanel.Children.Add(new TextBlock
            {
                Text = "Загрузка серверов…",
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xC9, 0xD8, 0xFA)),
                FontSize = 13
            });
            return;
        }

        // Any other state, or a missing or empty server list, leaves the settings list empty.
        if (_bootstrap.State is not BootstrapState.Ready and not BootstrapState.NoAccess ||
            _bootstrap.Servers is not { Count: > 0 })
        {
            return;
        }

        // Server buttons are disabled while a connection is starting or stopping.
        var connectionEditable = _connectionStateMachine.CurrentState is not
            (VpnConnectionState.Connecting or VpnConnectionState.Disconnecting);

        foreach (var server in _bootstrap.Servers)
        {
            var hidden = _serverVisibilitySettings.IsHidden(server.Key);
            var button = new Button
            {
                Tag = server.Key,
                IsEnabled = connectionEditable,
                Opacity = hidden ? 0.25 : 1,
                Background = new SolidColorBrush(ColorHelper.FromArgb(0x26, 0x3B, 0x82, 0xF6)),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0x4D, 0x7D, 0xB4, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var flag = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, 32, 32) },
                Child = CountryFlag.Create(server.Country, 32, 32)
            };
            row.Children.Add(flag);
            var city = new TextBlock
            {
                Text = server.City,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 15,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(city, 1);
            row.Children.Add(city);
            // Hidden servers get no probe indicator. UpdateSettingsServerCardVisibility adds or
            // removes it later without rebuilding the list.
            if (!hidden)
            {
                var probe = CreateProbeIndicator(server);
                probe.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(probe, 2);
                row.Children.Add(probe);
                _settingsProbeIndicators[server.Key] = probe;
            }
            button.Content = row;
            button.Click += SettingsServerCard_Click;
            _settingsServerCards[server.Key] = button;
            SettingsServerCardsPanel.Children.Add(button);
        }
    }

    private void UpdateSettingsServerCardVisibility(VpnServer server)
    {
        // Servers not in the rendered list are ignored.
        if (!_settingsServerCards.TryGetValue(server.Key, out var button))
        {
            return;
        }

        var hidden = _serverVisibilitySettings.IsHidden(server.Key);
        button.Opacity = hidden ? 0.25 : 1;
        if (hidden)
        {
            // Removes the indicator from both the dictionary and its row grid, so a later un-hide
            // can recreate it.
            if (_settingsProbeIndicators.Remove(server.Key, out var indicator) &&
                indicator.Parent is Grid parent)
            {
                parent.Children.Remove(indicator);
            }

            return;
        }

        // Nothing to add if an indicator already exists or the button content is not the expected
        // row grid.
        if (_settingsProbeIndicators.ContainsKey(server.Key) ||
            button.Content is not Grid row)
        {
            return;
        }

        var restored = CreateProbeIndicator(server);
        restored.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(restored, 2);
        row.Children.Add(restored);
        _settingsProbeIndicators[server.Key] = restored;
    }

    /// <summary>
    /// A server counts as unavailable only when its stored probe result is
    /// ServerProbeResult.Unavailable. A key with no entry yields the type's default value.
    /// </summary>
    private bool IsServerProbeUnavailable(VpnServer server) =>
        _serverProbeResults.GetValueOrDefault(server.Key) is ServerProbeResult.Unavailable;
}
