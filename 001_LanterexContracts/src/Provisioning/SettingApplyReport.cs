/*
 * Mutable result of one setting run: the check reports before and after, whether and how apply
 * ran, the reboot flag and summary text. Outcome stays NeedsData until something sets it.
 */
namespace Lanterex.Contracts.Provisioning;

public sealed class SettingApplyReport
{
    public int Version { get; set; }
    public string ScriptId { get; set; } = "";
    public OperationOutcome Outcome { get; set; } = OperationOutcome.NeedsData;

    public SettingCheckReport? Before { get; set; }
    public SettingCheckReport? After { get; set; }

    public bool ApplyRan { get; set; }
    public int? ApplyExitCode { get; set; }

    public bool AbortedMidApply { get; set; }
    public bool ApplyTimedOut { get; set; }
    public bool RebootRequired { get; set; }

    public string ApplyProblem { get; set; } = "";
    public string Summary { get; set; } = "";
}
