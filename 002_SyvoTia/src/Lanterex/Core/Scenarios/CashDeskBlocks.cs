/*
 * Scenario steps on the cash desk are carried out here, each block key being mapped to an async
 * handler that the scenario engine calls with a BlockCall. Handlers read parameters through
 * call.Param, where a missing value comes back as "", and return a BlockResult with an outcome, a
 * message and an optional signal for branching. Restarting services or the cash app first asks the
 * register driver whether a receipt is open and stops with Blocked if one is. In a dry run they
 * only read state and describe the change. Questions to the cashier go through the run's
 * AskCashier delegate; without it the default answer is used.
 */
using Lanterex.Contracts;
using Lanterex.Core.Config;
using Lanterex.Core.Kkt;
using Lanterex.Core.Services;
using Lanterex.Core.Update;
using Serilog;

namespace Lanterex.Core.Scenarios;

/// <summary>
/// Блоки встроенных сценариев на этой кассе, по их описаниям в BlockCatalog. В тесте без изменений
/// (DryRun) блок читает состояние и говорит, что сделал бы, но ничего не меняет.
/// </summary>
internal sealed partial class CashDeskBlocks
{
    /// <summary>
    /// Used as the only button and as the default answer, so the guide dialog only waits for
    /// acknowledgement.
    /// </summary>
    private const string Understood = "Понятно";
    /// <summary>
    /// Passed to CloseProcesses both for the cash app and for the holders, so closing can wait up
    /// to this long for each call.
    /// </summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Slept only between attempts, so three failed starts add about four seconds of waiting.
    /// </summary>
    private static readonly TimeSpan StartRetryPause = TimeSpan.FromSeconds(2);

    private readonly AppConfig _config;
    private readonly ILogger _log;
    private readonly IMachine _machine;
    private readonly ServiceRestartManager _services;
    private readonly KktDriverClient _kkt;
    private readonly DistributionClient _hub;
    private readonly EspProbe _esp;
    private readonly ICashierUi? _ui;

    public CashDeskBlocks(AppConfig config, ILogger log, IMachine machine, ServiceRestartManager services,
        KktDriverClient kkt, DistributionClient hub, EspProbe esp, ICashierUi? ui)
    {
        _config = config;
        _log = log;
        _machine = machine;
        _services = services;
        _kkt = kkt;
        _hub = hub;
        _esp = esp;
        _ui = ui;
    }

    /// <summary>Ключ блока → его работа.</summary>
    public IReadOnlyDictionary<string, ScenarioBlock> Table => new Dictionary<string, ScenarioBlock>(StringComparer.Ordinal)
    {
        ["run-diagnostic"] = RunDiagnosticAsync,
        ["check-hardware"] = CheckHardwareAsync,
        ["install-or-update"] = InstallOrUpdateAsync,
        ["restart-service"] = RestartServiceAsync,
        ["restart-app"] = RestartAppAsync,
        ["show-guide"] = ShowGuideAsync,
        ["ask-cashier"] = AskCashierAsync,
        ["kkt-full-poll"] = KktFullPollAsync,
        ["kkt-piot-ready"] = KktPiotReadyAsync,
    };

    private async Task<BlockResult> ShowGuideAsync(BlockCall call, CancellationToken ct)
    {
        var text = call.Param("text");
        // Without a cashier window (a run from the details window or by the operator) the guide is
        // only reported.
        if (call.Run.AskCashier is { } ask)
        {
            // WaitAsync lets cancellation end the wait even if the dialog task never completes;
            // the answer itself is not used.
            await ask(text, [Understood], Understood).WaitAsync(ct);
        }
        // Matched without case or edge spaces, so " Failed " gives Failed; any other value,
        // including "", gives Success.
        var outcome = call.Param("outcome").Trim().ToLowerInvariant() switch
        {
            "needsdata" => OperationOutcome.NeedsData,
            "failed" => OperationOutcome.Failed,
            _ => OperationOutcome.Success,
        };
        var signal = call.Param("signal").Trim();
        // An empty signal becomes null, so the engine falls back to the "*" branch or the next
        // step.
        return new BlockResult { Outcome = outcome, Message = text, Signal = signal.Length > 0 ? signal : null };
    }

    private async Task<BlockResult> AskCashierAsync(BlockCall call, CancellationToken ct)
    {
        var question = call.Param("question");
        var choices = SplitList(call.Param("choices"));
        var fallback = call.Param("defaultAnswer").Trim();
        // With no default, the last choice is used: choices "Да,Нет" give "Нет". With no choices
        // either, the fallback stays "".
        if (fallback.Length == 0 && choices.Length > 0) fallback = choices[^1];
        if (call.Run.AskCashier is not { } ask)
        {
            // The fallback is returned as the signal, so branching goes on as if the cashier had
            // chosen it.
            return new BlockResult { Message = $"{question} — ответ по умолчанию: {fallback}", Signal = fallback };
        }
        var answer = await ask(question, choices, fallback).WaitAsync(ct);
        _log.Information("Кассир на «{Question}» ответил «{Answer}»", question, answer);
        return new BlockResult { Message = $"{question} — {answer}", Signal = answer };
    }

    private async Task<BlockResult> RestartServiceAsync(BlockCall call, CancellationToken ct)
    {
        var name = call.Param("name").Trim();
        var group = call.Param("group").Trim();
        // An explicit name wins over the group; an unknown group may give null, which the next
        // check handles.
        var names = name.Length > 0 ? [name] : _services.Group(group);
        if (names is null || names.Count == 0)
        {
            return Result(OperationOutcome.Failed, $"В настройках нет группы служб «{group}».");
        }
        // The receipt check comes before the dry-run check, so a test also reports Blocked while a
        // receipt is open.
        if (await BusyAsync(ct) is { } busy)
        {
            return busy;
        }
        if (call.Run.DryRun)
        {
            // Each service's current state is read here, e.g. "A — Running, B — Stopped".
            var now = string.Join(", ", names.Select(n => $"{n} — {_machine.QueryService(n).State}"));
            return Result(OperationOutcome.Success, $"Тест: перезапустил бы службы {string.Join(", ", names)} (сейчас: {now}).");
        }
        var (outcome, message) = await _services.RestartAsync(names, ct);
        _log.Information("Перезапуск служб {Services}: {Outcome} {Message}", names, outcome, message);
        return Result(outcome, message);
    }

    private async Task<BlockResult> RestartAppAsync(BlockCall call, CancellationToken ct)
    {
        if (CashApp(call.Param("appKey")) is not { } app)
        {
            return Result(OperationOutcome.Failed, $"В настройках нет кассового приложения «{call.Param("appKey")}».");
        }
        if (await BusyAsync(ct) is { } busy)
        {
            return busy;
        }
        if (call.Run.DryRun)
        {
            return Result(OperationOutcome.Success, $"Тест: закрыл бы кассовое приложение ({string.Join(", ", app.ProcessNames ?? [])}) и запустил бы снова.");
        }
        // No holders are passed here, so only the cash app's own processes are closed; their paths
        // are kept as a fallback for the start.
        var closed = CloseCashApp(app, []);
        // Partial means the app was closed but none of the three start attempts succeeded.
        return await StartCashAppAsync(app, closed)
            ? Result(OperationOutcome.Success, "Кассовое приложение перезапущено, COM-порт ККТ освобождался.")
            : Result(OperationOutcome.Partial, "Кассовое приложение закрыто, но не запустилось — проверьте путь в настройках (CashApp.ExePath).");
    }

    /// <summary>Open receipt: the step returns «занято» and touches nothing; an unknown state does not stop it.</summary>
    private async Task<BlockResult?> BusyAsync(CancellationToken ct)
    {
        var list = await _kkt.ListAsync(ct);
        // ReceiptOpen is nullable: only true blocks, while false or an unknown state (null) lets
        // the step continue.
        return list.ReceiptOpen == true
            ? Result(OperationOutcome.Blocked, "Касса занята: открыт чек. Ничего не трогаю — повторите после продажи.")
            : null;
    }

    /// <summary>Профиль кассового приложения; пустой ключ — профиль из настроек.</summary>
    private AppProfileDto? CashApp(string key) =>
        key.Trim().Length == 0 || string.Equals(key.Trim(), _config.CashApp.Key, StringComparison.OrdinalIgnoreCase) ? _config.CashApp : null;

    /// <summary>Closes the cash app, then kills the holders; returns the cash app's program paths.</summary>
    private IReadOnlyList<string> CloseCashApp(AppProfileDto app, IEnumerable<string> holders)
    {
        // Only CloseMode "kill", in any case, forces a kill for the cash app; holders are always
        // killed.
        var kill = string.Equals(app.CloseMode, "kill", StringComparison.OrdinalIgnoreCase);
        var closed = _machine.CloseProcesses(app.ProcessNames ?? [], kill, CloseWait);
        // Test drivers hold the register's slot; they are not started again.
        _machine.CloseProcesses(holders, kill: true, CloseWait);
        _log.Information("Закрыто кассовое ПО {Paths}, держатели {Holders}", closed, holders);
        return closed;
    }

    /// <summary>Starts the cash app from its configured path, else from where it ran; three tries.</summary>
    private async Task<bool> StartCashAppAsync(AppProfileDto app, IReadOnlyList<string> closedPaths)
    {
        // The configured ExePath wins. If it is blank and no process of the app was closed, exe is
        // null and the start fails without trying.
        var exe = !string.IsNullOrWhiteSpace(app.ExePath) ? app.ExePath : closedPaths.FirstOrDefault();
        if (exe is null)
        {
            return false;
        }
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            if (_machine.StartProgram(exe, app.StartArgs ?? "", app.WorkDir))
            {
                return true;
            }
            // The attempt number is logged so a failure can be traced to a try out of three.
            _log.Warning("Кассовое ПО {Exe} не запустилось (попытка {Attempt} из 3)", exe, attempt);
            // Not cancellable: the cash app has to come back even when the run is cancelled.
            if (attempt < 3) await Task.Delay(StartRetryPause, CancellationToken.None);
        }
        return false;
    }

    private static BlockResult Result(OperationOutcome outcome, string message, string? signal = null) =>
        new() { Outcome = outcome, Message = message, Signal = signal };

    /// <summary>
    /// Gives lowercase text, which the engine's When reads as a false fact for "false" and a true
    /// one for "true".
    /// </summary>
    private static string Flag(bool value) => value ? "true" : "false";

    /// <summary>
    /// Entries are trimmed and empty ones dropped: " Да , ,Нет" gives ["Да", "Нет"].
    /// </summary>
    private static string[] SplitList(string text) =>
        text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
