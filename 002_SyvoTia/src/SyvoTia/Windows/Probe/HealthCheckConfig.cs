namespace SyvoTia.Windows.Probe;

internal static class HealthCheckConfig
{
    /// <summary>
    /// Wait between health passes while connected; a pulse ends it early.
    /// </summary>
    internal static readonly TimeSpan Interval = ServerProbeConfig.Interval;
    /// <summary>
    /// How long a confirmed loss may be recovered before the tunnel is given up.
    /// </summary>
    internal static readonly TimeSpan RecoveryDuration = TimeSpan.FromMinutes(1);
}
