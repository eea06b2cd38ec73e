namespace Lanterex.Contracts.Scenarios;

/// <summary>
/// Параметр блока: ключ (camelCase, как в JSON сценария), тип ("string", "enum", "multiline",
/// "bool"), подпись для редактора. Values — допустимые значения для "enum"; Options — подсказки
/// выбора с подписями.
/// </summary>
public sealed record ParamSpec(string Name, string Type, string Label, bool Required = false,
    string? Default = null, string[]? Values = null, string Details = "", ParamOption[]? Options = null);

/// <summary>Вариант значения параметра для редактора.</summary>
public sealed record ParamOption(string Value, string Label, string? Hint = null);
