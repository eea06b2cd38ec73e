using System.Diagnostics;
using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;

namespace Lanterex.Core.Scenarios;

/// <summary>Чем закончился шаг: исход, текст, сигнал для ветвления, факты для следующих шагов.</summary>
public sealed class BlockResult
{
    public OperationOutcome Outcome { get; init; } = OperationOutcome.Success;
    public string Message { get; init; } = "";
    /// <summary>Сигнал для Branch шага ("kkt-missing", ответ кассира…); null — без сигнала.</summary>
    public string? Signal { get; init; }
    /// <summary>Факты шага; следующие шаги читают их в When как «idШага.факт».</summary>
    public Dictionary<string, string> Facts { get; init; } = new();
    public KktOutcome? Kkt { get; init; }
}

/// <summary>Блок сценария: ключ из BlockCatalog → работа шага.</summary>
public delegate Task<BlockResult> ScenarioBlock(BlockCall call, CancellationToken ct);

/// <summary>Вызов блока: шаг, его параметры (ссылки «$…» уже подставлены) и прогон.</summary>
public sealed class BlockCall
{
    public required ScenarioStep Step { get; init; }
    public required string Title { get; init; }
    public required IReadOnlyDictionary<string, string> Params { get; init; }
    public required ScenarioRun Run { get; init; }

    /// <summary>Значение параметра; "" — не задан.</summary>
    public string Param(string name) => Params.TryGetValue(name, out var v) ? v : "";

    /// <summary>Промежуточное сообщение шага (шаг ещё идёт).</summary>
    public void Report(string message) => Run.Emit(Title, message, null);
}

/// <summary>
/// Один прогон сценария: тест без изменений или нет, номер попытки, параметры прогона, целевые версии
/// с сервера (по первому запросу), вопросы кассиру и прогресс. Копит факты выполненных шагов.
/// </summary>
public sealed class ScenarioRun
{
    private readonly Dictionary<string, string> _facts = new(StringComparer.Ordinal);
    private Task<IReadOnlyDictionary<string, string>>? _targets;

    public string CommandId { get; init; } = "";
    /// <summary>true — ни один шаг ничего не меняет, а говорит, что сделал бы.</summary>
    public bool DryRun { get; init; }
    /// <summary>Номер попытки прогона («$attempt»).</summary>
    public int Attempt { get; init; } = 1;
    /// <summary>Параметры прогона («$имя»).</summary>
    public IReadOnlyDictionary<string, string> Params { get; init; } = new Dictionary<string, string>();
    /// <summary>Загрузка целевых версий ПО («$target.ключ»); вызывается не больше одного раза.</summary>
    public Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>>? LoadTargets { get; init; }
    /// <summary>Вопрос кассиру (вопрос, варианты, ответ по умолчанию) → ответ; null — кассира не спрашивают.</summary>
    public Func<string, string[], string, Task<string>>? AskCashier { get; init; }
    public IProgress<ProgressEvent>? Progress { get; init; }

    /// <summary>Факт выполненного шага; null — шаг не выполнялся или факта не дал.</summary>
    public string? Fact(string stepId, string name) => _facts.GetValueOrDefault(stepId + "." + name);

    public Task<IReadOnlyDictionary<string, string>> TargetsAsync(CancellationToken ct) =>
        _targets ??= LoadTargets?.Invoke(ct) ?? Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

    /// <summary>
    /// Значение параметра: «$attempt», «$target.ключ», «$параметрПрогона», «$шаг.факт»; неизвестная
    /// ссылка — "". Прочие значения — как есть.
    /// </summary>
    public async Task<string> ResolveAsync(string value, CancellationToken ct)
    {
        if (!value.StartsWith('$'))
        {
            return value;
        }
        var name = value[1..].Trim();
        if (name == "attempt") return Attempt.ToString();
        if (name.StartsWith("target.", StringComparison.Ordinal))
        {
            return (await TargetsAsync(ct)).GetValueOrDefault(name["target.".Length..]) ?? "";
        }
        return Params.GetValueOrDefault(name) ?? _facts.GetValueOrDefault(name) ?? "";
    }

    internal void Record(string stepId, Dictionary<string, string> facts)
    {
        foreach (var (k, v) in facts) _facts[stepId + "." + k] = v;
    }

    internal void Emit(string title, string message, OperationOutcome? outcome) =>
        Progress?.Report(new ProgressEvent
        {
            CommandId = CommandId, TimestampUtc = DateTimeOffset.UtcNow,
            StepTitle = title, Message = message, Outcome = outcome,
        });
}

/// <summary>
/// Выполняет сценарий (ScenarioDoc): шаги по порядку; When — условие по фактам прошлых шагов
/// («a.x || !b.y &amp;&amp; c.z»), иначе шаг пропущен; Branch — переход по сигналу шага, «*» — по любому;
/// Terminal — шаг, которым прогон кончается (его успех — «решено»). Отмена — по токену.
/// </summary>
public sealed class ScenarioEngine
{
    private readonly IReadOnlyDictionary<string, ScenarioBlock> _blocks;

    public ScenarioEngine(IReadOnlyDictionary<string, ScenarioBlock> blocks)
    {
        _blocks = blocks;
    }

    /// <summary>Название шага в окне прогресса и отчёте: Title или подпись блока из каталога.</summary>
    public static string StepTitle(ScenarioStep step)
    {
        if (!string.IsNullOrWhiteSpace(step.Title)) return step.Title.Trim();
        var label = BlockCatalog.ByKey(step.Block)?.Label ?? step.Block;
        // Catalog labels start with an icon ("🔍 Диагностика"); the progress window draws its own.
        var space = label.IndexOf(' ');
        return space > 0 && !char.IsLetterOrDigit(label[0]) ? label[(space + 1)..] : label;
    }

    /// <summary>Названия шагов плана без повторов, в порядке сценария — те же, что в ProgressEvent.StepTitle.</summary>
    public static IReadOnlyList<string> PlanTitles(ScenarioDoc doc) => doc.Steps.Select(StepTitle).Distinct().ToList();

    public async Task<CommandResult> RunAsync(ScenarioDoc doc, ScenarioRun run, CancellationToken ct)
    {
        var result = new CommandResult { CommandId = run.CommandId, StartedUtc = DateTimeOffset.UtcNow };
        var touched = new HashSet<string>();
        StepResultDto? last = null;
        string? summary = null;
        var index = doc.Steps.Count > 0 ? 0 : -1;
        while (index >= 0 && index < doc.Steps.Count)
        {
            var step = doc.Steps[index];
            var title = StepTitle(step);
            touched.Add(title);
            if (ct.IsCancellationRequested)
            {
                return Finish(result, OperationOutcome.Failed, "Починка отменена.", run, title);
            }
            if (!When(step.When, run))
            {
                Add(result, run, title, OperationOutcome.Skipped, "Пропущено: не требуется.", 0);
                index++;
                continue;
            }
            run.Emit(title, title + "…", null);
            var clock = Stopwatch.StartNew();
            BlockResult outcome;
            try
            {
                outcome = await RunBlockAsync(step, title, run, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Finish(result, OperationOutcome.Failed, "Починка отменена.", run, title);
            }
            catch (Exception ex)
            {
                outcome = new BlockResult { Outcome = OperationOutcome.Failed, Message = "Ошибка шага: " + ex.Message };
            }
            run.Record(step.Id, outcome.Facts);
            if (outcome.Kkt is not null) result.KktOutcomes.Add(outcome.Kkt);
            last = Add(result, run, title, outcome.Outcome, outcome.Message, clock.ElapsedMilliseconds);
            if (step.Terminal)
            {
                summary = outcome.Message;
                break;
            }
            index = Next(doc, index, step, outcome.Signal);
        }
        // Titles the run never reached would keep «ожидание…» in the progress window.
        foreach (var title in PlanTitles(doc).Where(t => !touched.Contains(t)))
        {
            run.Emit(title, "Не понадобилось.", OperationOutcome.Skipped);
        }
        if (index < -1)
        {
            return Finish(result, OperationOutcome.Failed, "Сценарий ведёт на несуществующий шаг.", run, null);
        }
        return Finish(result, last?.Outcome ?? OperationOutcome.Skipped, summary ?? last?.Message ?? "Нечего выполнять.", run, null);
    }

    private async Task<BlockResult> RunBlockAsync(ScenarioStep step, string title, ScenarioRun run, CancellationToken ct)
    {
        if (!_blocks.TryGetValue(step.Block, out var block))
        {
            return new BlockResult { Outcome = OperationOutcome.Failed, Message = $"Блок «{step.Block}» этой версией агента не выполняется." };
        }
        // Parameters the step leaves out take their catalog defaults ("Да,Нет", "moysklad"…).
        var pars = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var spec in BlockCatalog.ByKey(step.Block)?.Params ?? [])
        {
            if (spec.Default is not null) pars[spec.Name] = spec.Default;
        }
        foreach (var (k, v) in step.Params ?? []) pars[k] = v;
        foreach (var k in pars.Keys.ToList()) pars[k] = await run.ResolveAsync(pars[k], ct);
        return await block(new BlockCall { Step = step, Title = title, Params = pars, Run = run }, ct);
    }

    /// <summary>
    /// The step the signal leads to, else "*", else the next one; -1 ends the run, less than -1
    /// means a branch to a missing step.
    /// </summary>
    private static int Next(ScenarioDoc doc, int index, ScenarioStep step, string? signal)
    {
        string? target = null;
        if (step.Branch is not null && !(signal is not null && step.Branch.TryGetValue(signal, out target)))
        {
            step.Branch.TryGetValue("*", out target);
        }
        if (target is null)
        {
            return index + 1 < doc.Steps.Count ? index + 1 : -1;
        }
        var to = doc.Steps.FindIndex(s => string.Equals(s.Id, target, StringComparison.Ordinal));
        return to >= 0 ? to : -2;
    }

    /// <summary>
    /// «a || b», «a &amp;&amp; b», «!a» over facts «step.fact»: a fact is true unless missing, "", "false" or
    /// "0". An empty predicate is true.
    /// </summary>
    private static bool When(string? predicate, ScenarioRun run)
    {
        if (string.IsNullOrWhiteSpace(predicate)) return true;
        return predicate.Split("||").Any(any => any.Split("&&").All(term =>
        {
            var t = term.Trim();
            var negate = false;
            while (t.StartsWith('!'))
            {
                negate = !negate;
                t = t[1..].Trim();
            }
            var dot = t.IndexOf('.');
            var value = dot > 0 ? run.Fact(t[..dot], t[(dot + 1)..]) : null;
            var truth = value is not null && value.Length > 0 && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
            return truth != negate;
        }));
    }

    private static StepResultDto Add(CommandResult result, ScenarioRun run, string title, OperationOutcome outcome, string message, long elapsedMs)
    {
        var dto = new StepResultDto { Title = title, Outcome = outcome, Message = message, ElapsedMs = elapsedMs };
        result.Steps.Add(dto);
        run.Emit(title, message, outcome);
        return dto;
    }

    private static CommandResult Finish(CommandResult result, OperationOutcome outcome, string summary, ScenarioRun run, string? cancelledTitle)
    {
        if (cancelledTitle is not null)
        {
            Add(result, run, cancelledTitle, OperationOutcome.Skipped, "Отменено.", 0);
        }
        result.Outcome = outcome;
        result.Summary = summary;
        result.FinishedUtc = DateTimeOffset.UtcNow;
        return result;
    }
}
