namespace SyvoTia.Windows.Probe;

/// <summary>
/// The private constructor limits results to the two nested cases, reachable with a round-trip time
/// or unavailable, both timestamped.
/// </summary>
internal abstract record ServerProbeResult
{
    private ServerProbeResult()
    {
    }

    internal sealed record Reachable(int RttMs, long MeasuredAtTimestamp)
        : ServerProbeResult();

    internal sealed record Unavailable(long MeasuredAtTimestamp)
        : ServerProbeResult();
}
