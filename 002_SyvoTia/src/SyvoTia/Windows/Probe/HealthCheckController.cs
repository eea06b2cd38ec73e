/*
 * Runs health probes in a loop. The first batch starts at once; later ones wait for the interval
 * or a schedule pulse unless an immediate batch is pending. Each batch is announced, probed in
 * parallel groups and reported per server, then marked complete, and shouldStop is checked after
 * every wait and every batch.
 */
namespace SyvoTia.Windows.Probe;

internal sealed class HealthCheckController
{
    internal async Task RunAsync(
        Func<HealthProbeBatch> nextBatch,
        Func<SyvoTia.Windows.Domain.VpnServer, CancellationToken, Task<ServerProbeResult>> probe,
        Action<IReadOnlyCollection<string>> onMeasuring,
        Action<string, ServerProbeResult> onResult,
        Action<HealthProbeBatch> onBatchCompleted,
        Func<bool> hasImmediateBatch,
        ProbeScheduleSignal scheduleSignal,
        Func<bool> shouldStop,
        CancellationToken cancellationToken)
    {
        var firstBatch = true;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This is read before the immediate-batch check, so a pulse that arrives between that
            // check and the wait makes the wait return at once instead of being missed.
            var observedVersion = scheduleSignal.Version;

            if (!firstBatch && !hasImmediateBatch())
            {
                await scheduleSignal.WaitAsync(
                    HealthCheckConfig.Interval,
                    observedVersion,
                    cancellationToken);
                if (shouldStop())
                {
                    return;
                }
            }

            var batch = nextBatch();

            if (batch.Servers.Count > 0)
            {
                onMeasuring(batch.Servers.Select(static server => server.Key).ToArray());
                // Up to three probes run together, and each group finishes before the next starts;
                // seven servers run as 3, 3, then 1.
                foreach (var serverBatch in batch.Servers.Chunk(ServerProbeConfig.MaxParallelProbes))
                {
                    await Task.WhenAll(serverBatch.Select(async server =>
                    {
                        var result = await probe(server, cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        onResult(server.Key, result);
                    }));
                }
            }

            onBatchCompleted(batch);

            if (shouldStop())
            {
                return;
            }

            firstBatch = false;
        }
    }
}
