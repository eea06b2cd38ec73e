/*
 * Provides the probe blocks: run-diagnostic chooses a service health report, a register probe or a
 * machine inventory from the probe parameter, and check-hardware runs the register probe for the
 * kkt device key. Both register paths share KktProbeAsync, which makes a single list call and
 * turns found and held into an outcome, message, signal and string facts. None of these paths
 * changes anything, so they behave the same in a dry run.
 */
using Lanterex.Contracts;
using Lanterex.Core.SystemIntegration;

namespace Lanterex.Core.Scenarios;

internal sealed partial class CashDeskBlocks
{
    /// <summary>run-diagnostic: probe=esp / kkt / inventory; ничего не меняет и в обычном прогоне.</summary>
    private async Task<BlockResult> RunDiagnosticAsync(BlockCall call, CancellationToken ct)
    {
        // The parameter is trimmed and lower-cased, so " KKT " selects the kkt case. Anything
        // unmatched reaches the default case, which echoes the raw parameter.
        switch (call.Param("probe").Trim().ToLowerInvariant())
        {
            case "esp":
                // The run's targets are resolved first and then handed to the collector.
                var report = await _esp.CollectAsync(await call.Run.TargetsAsync(ct), ct);
                // "ok" maps to Success and "degraded" to Partial. Every other health text, "down"
                // included, maps to Failed, and the signal is only ever "ok" or "problem".
                return new BlockResult
                {
                    Outcome = report.Health switch { "ok" => OperationOutcome.Success, "degraded" => OperationOutcome.Partial, _ => OperationOutcome.Failed },
                    Message = report.Diagnostics.HealthReason,
                    Signal = report.Health == "ok" ? "ok" : "problem",
                    Facts =
                    {
                        ["esmMissing"] = Flag(report.EsmMissing), ["esmOutdated"] = Flag(report.EsmOutdated),
                        ["lmMissing"] = Flag(report.LmMissing), ["lmOutdated"] = Flag(report.LmOutdated),
                        ["regState"] = report.RegState?.ToString() ?? "", ["health"] = report.Health,
                        ["ok"] = Flag(report.Health == "ok"), ["down"] = Flag(report.Health == "down"),
                    },
                };
            case "kkt":
                // hardware: false gives the "ok" signal for a free register and adds no busy
                // facts.
                return await KktProbeAsync(hardware: false, ct);
            case "inventory":
                var info = SystemInfoProbe.Collect();
                // The OS caption is preferred and the plain OS text is used when the caption is
                // null.
                var os = info.OsCaption ?? info.Os;
                return new BlockResult
                {
                    Message = $"{os}; компьютер {Environment.MachineName}; установлено программ: {_machine.InstalledPrograms().Count}.",
                    Signal = "ok",
                    Facts = { ["os"] = os, ["machine"] = Environment.MachineName },
                };
            default:
                // The raw parameter is echoed so an unknown probe name is visible as it was sent.
                return Result(OperationOutcome.Failed, $"Неизвестная область проверки «{call.Param("probe")}».");
        }
    }

    /// <summary>check-hardware: безопасный зонд ККТ, плюс открыт ли чек (busy / busyUnknown).</summary>
    private async Task<BlockResult> CheckHardwareAsync(BlockCall call, CancellationToken ct) =>
        call.Param("deviceKey").Trim().ToLowerInvariant() == "kkt"
            ? await KktProbeAsync(hardware: true, ct)
            : Result(OperationOutcome.Failed, $"Неизвестное оборудование «{call.Param("deviceKey")}».");

    /// <summary>dkktList tells «no link» (kkt-missing) from «port held by the cash app» (kkt-busy) without taking the port.</summary>
    private async Task<BlockResult> KktProbeAsync(bool hardware, CancellationToken ct)
    {
        // The list call reads the driver's device list and takes no port, so it works while the
        // cash app holds the register.
        var list = await _kkt.ListAsync(ct);
        // The signal is kkt-missing when nothing is found and kkt-busy when found and held.
        // Otherwise it is null for check-hardware and "ok" for run-diagnostic. kktBusy is set only
        // when found and held together.
        var result = new BlockResult
        {
            Outcome = list.Found ? OperationOutcome.Success : OperationOutcome.Failed,
            Message = !list.Found ? "Кассовый аппарат не отвечает" + (list.Error is null ? "." : ": " + list.Error)
                : list.Held ? $"ККТ {list.Vendor} {list.Model} на связи; порт занят ({list.Holder}) — это норма, пока работает кассовая программа."
                : $"ККТ {list.Vendor} {list.Model} на связи ({list.ConnectionType}).",
            Signal = !list.Found ? "kkt-missing" : list.Held ? "kkt-busy" : hardware ? null : "ok",
            Facts =
            {
                ["kktFound"] = Flag(list.Found), ["kktBusy"] = Flag(list.Found && list.Held),
                ["vendor"] = list.Vendor, ["model"] = list.Model,
            },
        };
        // The open receipt flag has three states: true sets busy, null sets busyUnknown, and false
        // leaves both facts false.
        if (hardware)
        {
            result.Facts["busy"] = Flag(list.ReceiptOpen == true);
            result.Facts["busyUnknown"] = Flag(list.ReceiptOpen is null);
        }
        return result;
    }
}
