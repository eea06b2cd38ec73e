/*
 * Builds the plain-text report of a command result for a person to read. The report has an outcome
 * line, the summary if there is one, a bullet for each step, a line for each cash register outcome
 * and, last, where the log is. Word turns each outcome into a short phrase for both the overall
 * line and each step line, and falls back to the enum name for any other value.
 */
using System.Text;
using Lanterex.Contracts;

namespace Lanterex.Core.Orchestration;

/// <summary>Итог прогона понятным текстом: что получилось, шаги, ККТ, где подробный журнал.</summary>
public static class ResultReporter
{
    public static string ToHumanText(CommandResult result, string logPath)
    {
        var text = new StringBuilder();
        text.AppendLine("Итог: " + Word(result.Outcome) + ".");
        if (result.Summary.Length > 0) text.AppendLine(result.Summary);
        // The steps heading is written only when at least one step exists, so an empty list leaves
        // no dangling header.
        if (result.Steps.Count > 0) text.AppendLine("Шаги:");
        foreach (var step in result.Steps)
        {
            text.AppendLine($"  • {step.Title} — {Word(step.Outcome)}" + (step.Message.Length > 0 ? ": " + step.Message : ""));
        }
        foreach (var kkt in result.KktOutcomes)
        {
            // A register that was not found gets a short line. A found one is described as fully
            // or partly read, with the busy note only when Busy is set.
            text.AppendLine(kkt.Found
                ? $"ККТ {kkt.Vendor}: {(kkt.Full ? "прочитана полностью" : "прочитана частично")}{(kkt.Busy ? ", занята другим клиентом" : "")} ({kkt.ConnectionType}). {kkt.Message}"
                : $"ККТ не найдена. {kkt.Message}");
        }
        // Shows the log's folder rather than the file. A bare file name has an empty directory
        // part, so it is shown as is. Append, not AppendLine, leaves no trailing newline.
        text.Append("Подробный журнал: " + (Path.GetDirectoryName(logPath) is { Length: > 0 } dir ? dir : logPath));
        return text.ToString();
    }

    /// <summary>Исход одним словом («выполнено», «не удалось»…).</summary>
    public static string Word(OperationOutcome outcome) => outcome switch
    {
        OperationOutcome.Success => "выполнено",
        OperationOutcome.Partial => "выполнено частично",
        OperationOutcome.Failed => "не удалось",
        OperationOutcome.Skipped => "пропущено",
        OperationOutcome.NeedsData => "нужен оператор",
        OperationOutcome.Blocked => "касса занята",
        OperationOutcome.NeedsConfirmation => "нужно подтверждение",
        OperationOutcome.RetryRequested => "нужна повторная попытка",
        _ => outcome.ToString(),
    };
}
