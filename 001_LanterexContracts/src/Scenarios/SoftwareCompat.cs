namespace Lanterex.Contracts.Scenarios;

/// <summary>Зависимость обновления: software-ключ → требуемый ключ и его минимальная версия.</summary>
public sealed record CompatRule(string SoftwareKey, string? RequiresSoftware,
    string? MinRequiredVersion, string Note);

/// <summary>
/// Совместимость обновляемого ПО: какое ПО и какой минимальной версии требуется
/// перед обновлением данного, и что сделать после.
/// </summary>
public static class SoftwareCompat
{
    /// <summary>
    /// The minimum is checked only as a string; this class does no version comparison.
    /// </summary>
    public const string MinEsmForLmChzV2 = "1.6.3.2";

    public static readonly IReadOnlyList<CompatRule> All = new List<CompatRule>
    {
        // ЛМ ЧЗ требует ЕСМ не ниже MinEsmForLmChzV2 и настроенной ТС ПИоТ.
        new("lmchz", "esm", MinEsmForLmChzV2,
            "ЛМ ЧЗ требует ЕСМ ≥ 1.6.3.2 и настроенной ТС ПИоТ (regState 4): сначала обновите ЕСМ и настройте ТС ПИоТ — иначе будет снесена рабочая офлайн-база v1."),
        // После установки ЕСМ — перезапуск кассового ПО, затем служб ЕСМ.
        new("esm", null, null,
            "Установка ЕСМ рвёт мост МойСклад↔ЕСМ: после неё перезапустите кассовое ПО (МойСклад), затем службы ЕСМ."),
    };

    public static IReadOnlyList<CompatRule> RulesFor(string? softwareKey)
    {
        // Null or blank keys give an empty list; the match ignores case after trimming, so "
        // LMCHZ" finds the lmchz rule.
        var key = (softwareKey ?? "").Trim();
        var list = new List<CompatRule>();
        if (key.Length == 0) return list;
        foreach (var r in All)
            if (string.Equals(r.SoftwareKey, key, StringComparison.OrdinalIgnoreCase))
                list.Add(r);
        return list;
    }
}
