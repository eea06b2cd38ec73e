/*
 * Moves the connection slider's thumb and tints the thumb and track so both reflect the current
 * VPN connection state.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SyvoTia.Windows.Core;

namespace SyvoTia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Connected puts the thumb at the far end, connecting or disconnecting at the midpoint, and
    /// any other state at zero.
    /// </summary>
    private void UpdateSlider(VpnConnectionState state)
    {
        double thumbX; bool transitioning;

        if (state == VpnConnectionState.Connected)
        {
            thumbX = SliderTravel; 
        }
        else
        {
            transitioning = state == VpnConnectionState.Connecting || state == VpnConnectionState.Disconnecting;
            thumbX = transitioning ? SliderMiddle : 0d;
        }

        SliderThumbTransform.X = thumbX;

        global::Windows.UI.Color color;

        if (state == VpnConnectionState.Connected)
        {
            color = ColorHelper.FromArgb(255, 51, 212, 99); 
        }
        else
        {
            transitioning = state == VpnConnectionState.Connecting || state == VpnConnectionState.Disconnecting;
            // Every other state gets the last color, matching the zero thumb position.
            color = transitioning ? ColorHelper.FromArgb(255, 250, 204, 51) : ColorHelper.FromArgb(255, 230, 77, 77);
        }

        SliderThumb.Background = new SolidColorBrush(color);
        // The track border reuses the thumb's RGB at alpha 150 of 255, a translucent match.
        SliderTrack.BorderBrush = new SolidColorBrush(
            ColorHelper.FromArgb(150, color.R, color.G, color.B));
    }
}
