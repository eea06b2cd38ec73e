/*
 * Enumerations naming the bootstrap outcomes, one in progress, one ready and several failure
 * kinds, plus a build's lifecycle status.
 */
using System.Text.Json.Serialization;

namespace SyvoTia.Windows.Bootstrap
{
    internal enum BootstrapState
    {
        Loading,
        Ready,
        NoAccess,
        LocalConfigurationError,
        NetworkError,
        ProtocolError
    }

    internal enum WindowsBuildStatus
    {
        Active,
        Inactive,
        Expired
    }
}
