/*
 * Request to run one setting's check and apply scripts, with a timeout, a dry-run flag, parameters
 * and values to mask.
 */
namespace Lanterex.Contracts.Provisioning;

public sealed class SettingRunRequest
{
    public int Version { get; set; }
    public string ScriptId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CheckScript { get; set; } = "";
    public string ApplyScript { get; set; } = "";

    public int TimeoutSec { get; set; } = 120;

    public const int MaxTimeoutSec = 1800;

    /// <summary>
    /// An out-of-range timeout is clamped to 5–1800 seconds: 2 becomes 5, and 3600 becomes 1800.
    /// </summary>
    public int EffectiveTimeoutSec =>
        TimeoutSec < 5 || TimeoutSec > MaxTimeoutSec ? Math.Clamp(TimeoutSec, 5, MaxTimeoutSec) : TimeoutSec;

    public bool DryRun { get; set; }

    public Dictionary<string, string>? Params { get; set; }

    public List<string>? MaskValues { get; set; }
}
