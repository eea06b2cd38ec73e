using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Config;
using Lanterex.Core.Kkt;
using Lanterex.Core.Scenarios;
using Lanterex.Core.Services;
using Lanterex.Core.Update;
using Serilog;

namespace Lanterex.Core.Orchestration;

/// <summary>
/// Прогоны починки: тест без изменений из окна подробностей и сценарии кнопки. Один на агента.
/// </summary>
public sealed class RecoveryOrchestrator
{
    private readonly AppConfig _config;
    private readonly ILogger _log;
    private readonly DistributionClient _hub;
    private readonly ScenarioEngine _engine;

    /// <param name="cashierUi">Окна кассира (согласие, плашка); null — без них: молчание = согласие.</param>
    public RecoveryOrchestrator(AppConfig config, ILogger log, IMachine machine, ServiceRestartManager services,
        KktDetector kkt, ICashierUi? cashierUi)
    {
        _config = config;
        _log = log;
        // No overall timeout: a distribution download is long; short queries limit themselves.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _hub = new DistributionClient(http, config.Hub.BaseUrl);
        var esp = new EspProbe(config, machine, new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
        _engine = new ScenarioEngine(new CashDeskBlocks(config, log, machine, services, kkt.Driver, _hub, esp, cashierUi).Table);
    }

    /// <summary>Сценарий запроса; null — такого сценария нет.</summary>
    public static ScenarioDoc? Plan(RecoveryRequest request) =>
        request.Scenario ?? BuiltinScenarios.ById(string.IsNullOrWhiteSpace(request.ScenarioId) ? BuiltinScenarios.TspiotHealId : request.ScenarioId.Trim());

    /// <param name="askCashier">Вопрос кассиру (RecoveryDialog.AskCashierAsync); null — ответы по умолчанию, инструкции не показываются.</param>
    public async Task<CommandResult> RunAsync(RecoveryRequest request, IProgress<ProgressEvent>? progress,
        Func<string, string[], string, Task<string>>? askCashier, CancellationToken ct)
    {
        var doc = Plan(request);
        if (doc is null)
        {
            var now = DateTimeOffset.UtcNow;
            return new CommandResult
            {
                CommandId = request.CommandId, Outcome = OperationOutcome.Failed, StartedUtc = now, FinishedUtc = now,
                Summary = $"Неизвестный сценарий «{request.ScenarioId}».", Origin = request.Origin.ToString(),
            };
        }
        var dryRun = request.DryRun || _config.App.DryRun;
        _log.Information("Прогон {Scenario} ({Type}, {Origin}), тест без изменений: {DryRun}", doc.Id, request.Type, request.Origin, dryRun);
        var run = new ScenarioRun
        {
            CommandId = request.CommandId, DryRun = dryRun, Attempt = request.Attempt, Params = request.Params,
            LoadTargets = LoadTargetsAsync, AskCashier = askCashier, Progress = progress,
        };
        // Off the caller's thread: the windows await this, and the steps block on services and processes.
        var result = await Task.Run(() => _engine.RunAsync(doc, run, ct), CancellationToken.None);
        result.Origin = request.Origin.ToString();
        if (dryRun)
        {
            result.Summary = "Тест без изменений: ничего не менялось. " + result.Summary;
        }
        foreach (var step in result.Steps)
        {
            _log.Information("  {Title}: {Outcome} {Message}", step.Title, step.Outcome, step.Message);
        }
        _log.Information("Прогон {Scenario}: {Outcome} — {Summary}", doc.Id, result.Outcome, result.Summary);
        return result;
    }

    /// <summary>An unreachable hub leaves no targets: steps that need one report it.</summary>
    private async Task<IReadOnlyDictionary<string, string>> LoadTargetsAsync(CancellationToken ct)
    {
        try
        {
            return await _hub.GetTargetsAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _log.Warning("Целевые версии ПО с сервера не получены: {Error}", ex.Message);
            return new Dictionary<string, string>();
        }
    }
}
