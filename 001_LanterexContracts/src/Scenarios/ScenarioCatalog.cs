using System.Text.Json.Serialization;

namespace Lanterex.Contracts.Scenarios;

/// <summary>
/// Описание сценария = линейный список шагов. Ветки — исключение:
/// по умолчанию шаги идут подряд.
/// </summary>
public sealed class ScenarioDoc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Version { get; set; } = 1;
    /// <summary>Где доступен сценарий; по умолчанию "both".</summary>
    public string Usage { get; set; } = "both";
    public string? CashierTitle { get; set; }
    public string? CashierIcon { get; set; }
    public string? CashierHint { get; set; }
    /// <summary>Применимость сценария: вендор ККТ / обязательное ПО / категория
    /// компьютера.</summary>
    public ScenarioApplicability? Applicability { get; set; }
    public List<ScenarioStep> Steps { get; set; } = new();

    /// <summary>
    /// Returns the first step with this id; later duplicates cannot be reached by id.
    /// </summary>
    public ScenarioStep? StepById(string id)
    {
        foreach (var s in Steps) if (string.Equals(s.Id, id, StringComparison.Ordinal)) return s;
        return null;
    }
}

/// <summary>Критерии, при которых касса видит сценарий: вендор ККТ, установленное ПО,
/// категория компьютера. Пустое поле — не ограничивает; неизвестное свойство устройства
/// тоже не ограничивает.</summary>
public sealed class ScenarioApplicability
{
    /// <summary>Вендор ККТ целевого устройства: "atol"/"poscenter"/….</summary>
    public string? KktVendor { get; set; }
    /// <summary>Ключ программы, которая должна быть установлена на компьютере (напр. "moysklad").</summary>
    public string? RequiresSoftware { get; set; }
    /// <summary>Категория компьютера.</summary>
    public string? Category { get; set; }

    /// <summary>Доступен ли сценарий для устройства с этими свойствами. <paramref name="kktVendor"/> —
    /// вендор ККТ устройства; <paramref name="installedKeys"/> — ключи ПО, найденные на нём;
    /// <paramref name="category"/> — категория этого компьютера.</summary>
    public bool Matches(string? kktVendor, IEnumerable<string>? installedKeys, string? category)
    {
        // Each criterion limits only when both the scenario field and the device value are
        // non-empty; comparison ignores case.
        if (!string.IsNullOrEmpty(KktVendor)
            && !string.IsNullOrEmpty(kktVendor)
            && !string.Equals(KktVendor, kktVendor, StringComparison.OrdinalIgnoreCase))
            return false;
        // A null installedKeys list means the software is unknown, so it does not exclude the
        // scenario; an empty list does exclude it.
        if (!string.IsNullOrEmpty(RequiresSoftware)
            && installedKeys is not null
            && !installedKeys.Contains(RequiresSoftware, StringComparer.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrEmpty(Category)
            && !string.IsNullOrEmpty(category)
            && !string.Equals(Category, category, StringComparison.OrdinalIgnoreCase))
            return false;
        // A null or empty criterion lets every device through.
        return true;
    }
}

/// <summary>Один шаг: ссылка на блок каталога + параметры + управление.</summary>
public sealed class ScenarioStep
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>Ключ блока из Builtin-каталога (run-diagnostic, install-or-update, …).</summary>
    public string Block { get; set; } = "";
    /// <summary>Параметры блока. Значения могут ссылаться на контекст прогона
    /// ("$target.esm", "$attempt").</summary>
    public Dictionary<string, string> Params { get; set; } = new();
    /// <summary>Предикат выполнения: шаг выполняется, только если true (иначе skipped).</summary>
    public string? When { get; set; }
    /// <summary>Ветви по результату шага: результат ("Да"/"kkt-missing"/…) → id шага,
    /// "*" — запасная. Куда идти после шага.</summary>
    public Dictionary<string, string>? Branch { get; set; }
    /// <summary>Терминальный шаг: его успех = исход «решено».</summary>
    public bool Terminal { get; set; }
}
