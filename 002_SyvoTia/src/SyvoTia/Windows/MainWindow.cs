/*
 * Opens a channel link from a pointer press, guarding against repeat presses and shutdown, and
 * shows an inline message when the launch fails. It also declares enums for auth refresh reasons
 * and family dialog modes, and a native low-level mouse input record with its hook callback type.
 */
using System;
using System.Runtime.CompilerServices;
using System.Management;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using global::Windows.UI.ViewManagement;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using QRCoder;

namespace SyvoTia.Windows;

public sealed partial class MainWindow
{
    private enum AuthRefreshReason
    {
        Initial,
        Manual,
        Foreground,
        RegistrationConfirm,
    }

    private enum FamilyDialogMode
    {
        None,
        RoleChoice,
        Join,
        Disable,
        Leave,
    }

    /// <summary>
    /// Fields follow the native low-level mouse hook record in order and size, so reordering them
    /// would break marshaling.
    /// </summary>
    private struct LowLevelMouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    private delegate nint LowLevelMouseProc(int code, nint wParam, nint lParam);

    private async void TelegramChannelLaunch_OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Repeated presses are ignored while a launch is in flight.
        if (this._telegramChannelLaunchBusy || this._lifetime.IsCancellationRequested)
        {
            return;
        }

        this._telegramChannelLaunchBusy = true;
        this.TelegramChannelFeedbackTextBlock.Visibility = Visibility.Collapsed;
        // Re-renders the section so it reflects the busy flag.
        this.ApplyTelegramChannelSection();

        bool ok;
        try
        {
            ok = await global::Windows.System.Launcher.LaunchUriAsync(this._bootstrap.TelegramChannelUri ?? new Uri("https://t.me/Lanterex_VPN"));
        }
        catch (Exception) when (!this._lifetime.IsCancellationRequested)
        {
            ok = false;
        }
        finally
        {
            // Clears the flag and re-renders whatever the outcome.
            this._telegramChannelLaunchBusy = false;
            this.ApplyTelegramChannelSection();
        }

        if (!ok && !this._lifetime.IsCancellationRequested)
        {
            this.TelegramChannelFeedbackTextBlock.Text = "Не удалось открыть ссылку";
            this.TelegramChannelFeedbackTextBlock.Visibility = Visibility.Visible;
        }
    }
}
