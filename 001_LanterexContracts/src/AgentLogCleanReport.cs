namespace Lanterex.Contracts;

/// <summary>
/// Report of one log-cleanup pass; with DryRun set the counts describe what would be deleted, and
/// Files lists each file considered.
/// </summary>
public sealed class AgentLogCleanReport
{
    public bool DryRun { get; set; }
    public string LogDir { get; set; } = "";
    public int RetainDays { get; set; }
    public int Kept { get; set; }
    public int Deleted { get; set; }
    public int Busy { get; set; }
    public int Errors { get; set; }
    public long FreedBytes { get; set; }

    public List<AgentLogCleanFile> Files { get; set; } = new();
}
