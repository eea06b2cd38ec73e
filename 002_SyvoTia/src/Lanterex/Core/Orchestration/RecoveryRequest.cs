using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;

namespace Lanterex.Core.Orchestration;

/// <summary>
/// Запрос на прогон починки. Без сценария — план починки кассы (мастер ТС ПИоТ); DryRun — тест без
/// изменений.
/// </summary>
public sealed class RecoveryRequest
{
    public string CommandId { get; set; } = "";
    public CommandType Type { get; set; } = CommandType.RunScenario;
    public bool DryRun { get; set; }
    public CommandOrigin Origin { get; set; } = CommandOrigin.LocalOperator;
    /// <summary>Id встроенного сценария (BuiltinScenarios); не задан — план починки.</summary>
    public string? ScenarioId { get; set; }
    /// <summary>Сценарий целиком (пользовательский с сервера); важнее ScenarioId.</summary>
    public ScenarioDoc? Scenario { get; set; }
    /// <summary>Параметры прогона — значения ссылок «$имя» в шагах.</summary>
    public Dictionary<string, string> Params { get; set; } = new();
    /// <summary>Номер попытки («$attempt»).</summary>
    public int Attempt { get; set; } = 1;
}
