using System.Diagnostics;
using Lanterex.Contracts;
using Lanterex.Core.Config;

namespace Lanterex.Core.Services;

/// <summary>
/// Службы кассы из секции Services: их состояние (таблица в окне подробностей) и перезапуск группы
/// с ожиданием подъёма.
/// </summary>
public sealed class ServiceRestartManager
{
    private readonly ServicesSettings _settings;
    private readonly IMachine _machine;

    public ServiceRestartManager(AppConfig config, IMachine machine)
    {
        _settings = config.Services;
        _machine = machine;
    }

    /// <summary>Состояние каждой службы всех групп, в порядке настроек, без повторов.</summary>
    public List<ServiceStatusDto> GetStatuses() =>
        _settings.Groups.Values.SelectMany(g => g).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(_machine.QueryService).ToList();

    /// <summary>Службы группы по её ключу ("esm", "lmchz"); null — такой группы нет в настройках.</summary>
    public IReadOnlyList<string>? Group(string key) =>
        _settings.Groups.FirstOrDefault(g => string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Останавливает службы (в обратном порядке) и запускает их снова, ожидая подъёма не дольше
    /// StartWaitSeconds на всю группу. Службы, которых нет на компьютере, пропускаются.
    /// </summary>
    public async Task<(OperationOutcome Outcome, string Message)> RestartAsync(IReadOnlyList<string> names, CancellationToken ct)
    {
        var present = names.Where(n => _machine.QueryService(n).State != ServiceState.NotFound).ToList();
        if (present.Count == 0)
        {
            return (OperationOutcome.Failed, "На кассе нет служб: " + string.Join(", ", names) + ".");
        }
        var problems = new List<string>();
        await Task.Run(() =>
        {
            var wait = TimeSpan.FromSeconds(Math.Max(1, _settings.StartWaitSeconds));
            // A cancel before the first stop stops nothing; once stopping has begun, the group is started again.
            ct.ThrowIfCancellationRequested();
            foreach (var name in Enumerable.Reverse(present))
            {
                try { _machine.StopService(name, wait); }
                catch (Exception ex) { problems.Add($"{name}: не остановилась ({ex.Message})"); }
            }
            // The wait for the services to come up is shared by the whole group, so a hung service
            // does not keep the next diagnostic waiting for each service in turn.
            var clock = Stopwatch.StartNew();
            foreach (var name in present)
            {
                var left = wait - clock.Elapsed;
                try { _machine.StartService(name, left > TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1)); }
                catch (Exception ex) { problems.Add($"{name}: не запустилась ({ex.Message})"); }
            }
        }, ct);
        var down = present.Where(n => _machine.QueryService(n).State != ServiceState.Running).ToList();
        var skipped = names.Except(present).ToList();
        var text = down.Count == 0
            ? "Службы перезапущены и работают: " + string.Join(", ", present) + "."
            : "Не поднялись службы: " + string.Join(", ", down) + (problems.Count > 0 ? " (" + string.Join("; ", problems) + ")" : "") + ".";
        if (skipped.Count > 0) text += " Нет на кассе: " + string.Join(", ", skipped) + ".";
        var outcome = down.Count == 0 ? OperationOutcome.Success
            : down.Count < present.Count ? OperationOutcome.Partial : OperationOutcome.Failed;
        return (outcome, text);
    }
}
