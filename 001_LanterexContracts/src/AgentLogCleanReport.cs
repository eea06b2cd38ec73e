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

/// <summary>
/// One file a log-cleanup pass considered. Result is "kept", "deleted", "busy" or "error", the
/// same four outcomes the report counts; Error carries the reason for "error".
/// </summary>
public sealed class AgentLogCleanFile
{
    public string Name { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTimeOffset LastWriteUtc { get; set; }
    public string Result { get; set; } = "";
    public string? Error { get; set; }
}
