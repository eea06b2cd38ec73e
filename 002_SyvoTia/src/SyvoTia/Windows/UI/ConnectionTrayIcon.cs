using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using SyvoTia.Windows.Core;

namespace SyvoTia.Windows.UI;

/// <summary>
/// The notification-area icon of the main window: a system shield whose tooltip tells the
/// connection state, as the window's status line does.
/// </summary>
internal sealed class ConnectionTrayIcon : IDisposable
{
    private const string Product = "КнопкА";
    private const int ShieldIconId = 32518; // IDI_SHIELD

    private readonly TrayIcon _icon;

    internal ConnectionTrayIcon()
    {
        _icon = new TrayIcon("SyvoTia.Windows.ConnectionTrayIcon")
        {
            Icon = LoadIcon(0, ShieldIconId),
            ToolTip = ToolTipText(VpnConnectionState.Disconnected, recovering: false)
        };
        _icon.Create();
    }

    internal void Update(VpnConnectionState state, bool recovering) =>
        _icon.UpdateToolTip(ToolTipText(state, recovering));

    public void Dispose() => _icon.Dispose();

    /// <summary>
    /// A tunnel under recovery reads as connecting, as in the window.
    /// </summary>
    private static string ToolTipText(VpnConnectionState state, bool recovering) =>
        Product + " — " + VpnConnectionStatus.FromState(recovering ? VpnConnectionState.Connecting : state).DisplayText;

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint iconName);
}
