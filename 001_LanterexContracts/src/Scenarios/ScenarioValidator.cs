/*
 * Checks a scenario document and returns readable error strings, where an empty list means the
 * document is valid. Validate first collects the step ids, then checks each step's block, required
 * parameters and branch targets against those ids. Last, HasReachableTerminal walks breadth-first
 * from the first step to see whether a run can end.
 */
namespace Lanterex.Contracts.Scenarios;

/// <summary>
/// Валидация сценария для редактора: неизвестный блок, шаг без обязательного
/// параметра, битая ссылка на шаг, дубликат id шага, отсутствие достижимого терминала.
/// </summary>
public static class ScenarioValidator
{
    /// <summary>
    /// A null or step-less document returns early because later checks need Steps; every other
    /// problem is accumulated rather than stopping at the first.
    /// </summary>
    public static List<string> Validate(ScenarioDoc? doc)
    {
        var errors = new List<string>();
        if (doc is null) { errors.Add("Сценарий отсутствует (null)."); return errors; }
        if (string.IsNullOrWhiteSpace(doc.Id)) errors.Add("Пустой Id сценария.");
        if (doc.Steps is null || doc.Steps.Count == 0)
        {
            errors.Add("В сценарии нет шагов.");
            return errors;
        }
        // Ids are gathered in a full pass first so that branches may point forward to later steps;
        // each extra occurrence of an id adds its own duplicate error.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in doc.Steps)
        {
            if (string.IsNullOrWhiteSpace(s.Id)) { errors.Add("Есть шаг с пустым Id."); continue; }
            if (!ids.Add(s.Id)) errors.Add($"Дубликат id шага: «{s.Id}».");
        }
        foreach (var s in doc.Steps)
        {
            var who = string.IsNullOrWhiteSpace(s.Id) ? "(без id)" : s.Id;
            // A blank Block is reported as unknown without a catalog lookup, and required
            // parameters are checked only for known blocks.
            var block = string.IsNullOrWhiteSpace(s.Block) ? null : BlockCatalog.ByKey(s.Block);
            if (block is null)
            {
                errors.Add($"Шаг «{who}»: неизвестный блок «{s.Block}».");
            }
            else
            {
                foreach (var p in block.Params)
                {
                    if (!p.Required) continue;
                    if (s.Params is null || !s.Params.TryGetValue(p.Name, out var v)
                        || string.IsNullOrWhiteSpace(v))
                        errors.Add($"Шаг «{who}» (блок «{s.Block}»): не задан обязательный параметр «{p.Name}».");
                }
            }
            if (s.Branch is not null)
            {
                foreach (var (result, target) in s.Branch)
                {
                    // Targets are compared ordinally against the collected ids, so a difference
                    // only in case counts as a broken link.
                    if (!ids.Contains(target))
                        errors.Add($"Шаг «{who}»: ветка «{result}» ведёт на несуществующий шаг «{target}».");
                }
            }
        }
        if (!errors.Any(e => e.StartsWith("В сценарии нет шагов")) && !HasReachableTerminal(doc))
            errors.Add("В сценарии нет достижимого терминала — прогон не сможет завершиться (проверьте ветвления).");
        return errors;
    }

    /// <summary>Достижим ли хотя бы один Terminal-шаг по ветвлениям/исходам/линейному
    /// продолжению (BFS от первого шага).</summary>
    private static bool HasReachableTerminal(ScenarioDoc doc)
    {
        // The walk starts at the first step whose id is not blank.
        var first = doc.Steps.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Id));
        if (first is null) return false;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(first.Id);
        visited.Add(first.Id);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            var step = doc.StepById(id);
            if (step is null) continue;
            if (step.Terminal) return true;
            var idx = doc.Steps.FindIndex(s => string.Equals(s.Id, step.Id, StringComparison.Ordinal));
            var linear = idx >= 0 && idx + 1 < doc.Steps.Count ? doc.Steps[idx + 1].Id : null;
            // A wildcard branch catches every result, so the list successor is not followed.
            // Without a wildcard the walk follows the successor too, and a last step without a
            // wildcard counts as an end.
            var wildcard = step.Branch is not null && step.Branch.ContainsKey("*");
            if (!wildcard)
            {
                if (linear is null) return true;     // исход «ok» без ветви = мягкий терминал
                if (visited.Add(linear)) queue.Enqueue(linear);
            }
            if (step.Branch is not null)
                foreach (var target in step.Branch.Values)
                    if (!string.IsNullOrEmpty(target) && visited.Add(target)) queue.Enqueue(target);
        }
        return false;
    }
}
