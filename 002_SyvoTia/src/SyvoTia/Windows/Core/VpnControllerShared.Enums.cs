/*
 * Enumerations for a VPN connection's lifecycle state and its routing mode.
 */
using System.Runtime.Serialization;

namespace SyvoTia.Windows.Core
{
    public enum VpnConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }

    internal enum VpnRoutingMode
    {
        /// <summary>
        /// EnumMember gives serializers that honor it the lowercase text to write and read instead
        /// of the member name.
        /// </summary>
        [EnumMember(Value = "local")]
        Local,
        [EnumMember(Value = "full")]
        Full
    }
}
