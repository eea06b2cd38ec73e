/*
 * Carries the options of an agent log clean-up command as a JSON string. ToArg writes the dryRun
 * and retainDays fields, and Parse reads those same case-sensitive names back, returning null
 * instead of throwing on any input it cannot use.
 */
using System;
using System.Text.Json;

namespace Lanterex.Contracts;

    public sealed class AgentLogCleanRequest
{
    public bool DryRun { get; set; }
    public int? RetainDays { get; set; }

    /// <summary>
    /// ToArg(true, 30) yields {"dryRun":true,"retainDays":30}.
    /// </summary>
    public static string ToArg(bool dryRun, int retainDays) =>
        JsonSerializer.Serialize(new { dryRun, retainDays });

    public static AgentLogCleanRequest? Parse(string? arg)
    {
        if (string.IsNullOrWhiteSpace(arg)) return null;
        try
        {
            using var document = JsonDocument.Parse(arg);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            bool? dryRun = null;
            int? retainDays = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // dryRun is required and must be a JSON boolean, or Parse returns null. retainDays
                // is optional and is kept only as a whole number within Int32, so 3.5 leaves it
                // null.
                if (property.NameEquals("dryRun") && property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    dryRun = property.Value.GetBoolean();
                else if (property.NameEquals("retainDays") && property.Value.ValueKind == JsonValueKind.Number
                         && property.Value.TryGetInt32(out var days))
                    retainDays = days;
            }
            return dryRun is null ? null : new AgentLogCleanRequest { DryRun = dryRun.Value, RetainDays = retainDays };
        }
        catch (JsonException)
        { return null; }
    }
}
