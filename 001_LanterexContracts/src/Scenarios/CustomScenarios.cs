namespace Lanterex.Contracts.Scenarios;

/// <summary>Каталог пользовательских сценариев: версия набора + список записей.</summary>
public sealed class CustomScenariosResponse
{
    /// <summary>
    /// Version of the whole set, separate from the per-scenario Version inside each Json.
    /// </summary>
    public string? Version { get; set; }
    public List<CustomScenarioEntry> Scenarios { get; set; } = new();
}

/// <summary>Одна запись каталога: id + сырой JSON сценария.</summary>
public sealed class CustomScenarioEntry
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Raw scenario JSON.
    /// </summary>
    public string Json { get; set; } = "";
}
