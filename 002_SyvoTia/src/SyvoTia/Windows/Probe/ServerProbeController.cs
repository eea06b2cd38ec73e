/*
 * Probes the visible servers in a loop while shouldRun holds. The first batch starts at once, and
 * later ones wait for the interval or a schedule pulse unless an immediate batch is taken. Each
 * pass announces the server keys, probes in groups of up to three and reports completion with the
 * same keys, even when the list is empty.
 */
namespace SyvoTia.Windows.Probe;

internal sealed class ServerProbeController
{
    internal async Task RunAsync(
        Func<IReadOnlyList<SyvoTia.Windows.Domain.VpnServer>> visibleServers,
        Func<SyvoTia.Windows.Domain.VpnServer, CancellationToken, Task<ServerProbeResult>> probe,
        Action<IReadOnlyCollection<string>> onMeasuring,
        Action<string, ServerProbeResult> onResult,
        Action<IReadOnlyCollection<string>> onBatchCompleted,
        Func<bool> shouldRun,
        Func<bool> takeImmediateBatch,
        ProbeScheduleSignal scheduleSignal,
        CancellationToken cancellationToken)
    {
        var firstBatch = true;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var observedVersion = scheduleSignal.Version;

            if (!shouldRun())
            {
                return;
            }

            if (!firstBatch && !takeImmediateBatch())
            {
                await scheduleSignal.WaitAsync(
                    ServerProbeConfig.Interval,
                    observedVersion,
                    cancellationToken);
                if (!shouldRun())
                {
                    return;
                }

                // This is called again only for its side effect, since the wait is over and the
                // batch runs whatever it returns.
                takeImmediateBatch();
            }

            // The list is copied once, so the measuring, probing and completion callbacks all see
            // the same servers even if the visible list changes during the batch.
            var batch = visibleServers().ToArray();

            if (batch.Length > 0)
            {
                onMeasuring(batch.Select(static server => server.Key).ToArray());
                foreach (var serverBatch in batch.Chunk(ServerProbeConfig.MaxParallelProbes))
                {
                    await Task.WhenAll(serverBatch.Select(async server =>
                    {
                        var result = await probe(server, cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        onResult(server.Key, result);
                    }));
                }
            }

            onBatchCompleted(batch.Select(static server => server.Key).ToArray());
            firstBatch = false;
        }
    }
}
