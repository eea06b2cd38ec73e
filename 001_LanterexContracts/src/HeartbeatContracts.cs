/*
 * Holds what agent and server exchange around heartbeats: the full HeartbeatReply with per-agent
 * settings, a lighter AgentPing and PingReply pair, the AppProfileDto nested in a reply, and the
 * UpdateManifest describing downloadable builds. Nearly every reply setting is nullable, so a
 * reply can leave a setting unspecified instead of forcing a default.
 */
using System;
using System.Collections.Generic;

namespace Lanterex.Contracts;

public sealed class UpdateManifest
{
    /// <summary>
    /// Version falls back to "0.0.0" and File to "Lanterex.exe" when the manifest omits them.
    /// </summary>
    public string Version { get; set; } = "0.0.0";
    /// <summary>
    /// The main build, the Fd-prefixed artifact and the Service-prefixed artifact each have their
    /// own file name, SHA-256, URL, credentials and signature, while KeyId is a single shared
    /// value. Only the Service artifact carries its own version.
    /// </summary>
    public string File { get; set; } = "Lanterex.exe";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public string? Url { get; set; }
    public string? AuthUser { get; set; }
    public string? AuthPass { get; set; }
    public string? FdFile { get; set; }
    public string? FdSha256 { get; set; }
    public string? FdUrl { get; set; }
    public string? FdAuthUser { get; set; }
    public string? FdAuthPass { get; set; }
    public string? ServiceVersion { get; set; }
    public string? ServiceFile { get; set; }
    public string? ServiceSha256 { get; set; }
    public string? ServiceUrl { get; set; }
    public string? ServiceAuthUser { get; set; }
    public string? ServiceAuthPass { get; set; }
    public string? KeyId { get; set; }
    public string? Sig { get; set; }
    public string? FdSig { get; set; }
    public string? ServiceSig { get; set; }
}

public sealed class HeartbeatReply
{
    /// <summary>
    /// ShortId is the only non-nullable member; every other setting stays null when the reply omits
    /// it.
    /// </summary>
    public int ShortId { get; set; }
    public string? CategoryName { get; set; }
    public string? ButtonMode { get; set; }
    public bool? WallpaperInfo { get; set; }
    public bool? KktComScan { get; set; }
    public string? HousekeepingSchedule { get; set; }
    public List<string>? ButtonScenarios { get; set; }
    public string? AttentionScenario { get; set; }
    public List<string>? KktAppProcesses { get; set; }
    public bool? KktExpected { get; set; }
    public bool? SurfaceButton { get; set; }
    public string? ScenariosVersion { get; set; }
    public string? DesiredVersion { get; set; }
    public List<string>? ProgramPatterns { get; set; }
    public List<string>? Components { get; set; }
    public AppProfileDto? AppProfile { get; set; }
    public List<string>? WatchServices { get; set; }
    public int? WatchServicesIntervalMin { get; set; }
    public int? WatchServicesMaxRestartsPerDay { get; set; }
    public string? KktHostMode { get; set; }
    public string? KktHostChannel { get; set; }
    public bool? AutoUpdate { get; set; }
    public int? AgentLogRetainDays { get; set; }
    public string? WatchdogKeyPending { get; set; }
}

public sealed class AppProfileDto
{
    public string Key { get; set; } = "";
    public List<string>? ProcessNames { get; set; }
    public string? ExePath { get; set; }
    public string? StartArgs { get; set; }
    public string? WorkDir { get; set; }
    public string? CloseMode { get; set; }
}

public sealed class AgentPing
{
    /// <summary>
    /// AgentPing repeats six identity and memory members of AgentStatus as a much smaller message.
    /// </summary>
    public string AgentId { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string SessionInstanceId { get; set; } = "";
    public int? AgentMemMb { get; set; }
    public int? ServiceMemMb { get; set; }
}

public sealed class PingReply
{
    public int ShortId { get; set; }
    /// <summary>
    /// PingReply reuses ShortId, ScenariosVersion, DesiredVersion and WatchdogKeyPending from
    /// HeartbeatReply and adds WantFull, a plain bool that is false unless set.
    /// </summary>
    public bool WantFull { get; set; }
    public string? ScenariosVersion { get; set; }
    public string? DesiredVersion { get; set; }
    public string? WatchdogKeyPending { get; set; }
}
