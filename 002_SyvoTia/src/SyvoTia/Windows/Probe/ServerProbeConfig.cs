/*
 * Holds shared timing, concurrency and round-trip thresholds for server probes; both times are
 * five seconds and the thresholds are in milliseconds.
 */
namespace SyvoTia.Windows.Probe;

internal static class ServerProbeConfig
{
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    internal const int MaxParallelProbes = 3;
    internal const int GreenRttUpperBoundMs = 400;
    internal const int YellowRttUpperBoundMs = 1000;
}
