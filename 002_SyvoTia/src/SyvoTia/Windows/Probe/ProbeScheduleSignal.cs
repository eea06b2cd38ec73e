/*
 * Lets a waiting loop sleep for an interval but wake early when Pulse is called. A version counter
 * records pulses, and each pulse completes the current completion source and installs a fresh one
 * for later waiters.
 */
namespace SyvoTia.Windows.Probe;

internal sealed class ProbeScheduleSignal
{
    private readonly object _gate = new();
    private long _version;
    private TaskCompletionSource<bool> _next = NewCompletion();

    internal long Version
    {
        get
        {
            lock (_gate)
            {
                return _version;
            }
        }
    }

    internal void Pulse()
    {
        TaskCompletionSource<bool> completed;
        lock (_gate)
        {
            completed = _next;
            _next = NewCompletion();
            _version++;
        }

        // This is completed outside the lock, and asynchronous continuations keep waiters from
        // running inside the caller of Pulse.
        completed.TrySetResult(true);
    }

    internal async Task WaitAsync(
        TimeSpan interval,
        long observedVersion,
        CancellationToken cancellationToken)
    {
        Task waitForPulse;
        lock (_gate)
        {
            if (_version != observedVersion)
            {
                return;
            }

            waitForPulse = _next.Task;
        }

        using var waitLifetime =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var intervalTask = Task.Delay(interval, waitLifetime.Token);
        var pulseTask = waitForPulse.WaitAsync(waitLifetime.Token);
        var completed = await Task.WhenAny(intervalTask, pulseTask);

        // Cancelling stops the losing task, and awaiting the winner rethrows cancellation when the
        // caller's token fired.
        waitLifetime.Cancel();
        await completed;
    }

    private static TaskCompletionSource<bool> NewCompletion() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
