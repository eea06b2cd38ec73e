/*
 * Holds the Remote and LmChz sections of the agent status, each stamped with its own CollectedUtc,
 * along with the result of one credential probe.
 */
using System;
using System.Collections.Generic;

namespace Lanterex.Contracts;

public sealed class RemoteAccessDto
{
    public DateTimeOffset CollectedUtc { get; set; }
    public string? AnyDeskId { get; set; }
    public ServiceState AnyDeskState { get; set; }
    public string? AssistantId { get; set; }
    public string? AssistantVersion { get; set; }
    public ServiceState AssistantState { get; set; }
    public List<string> Notes { get; set; } = new();
}

public sealed class LmChzStatusDto
{
    public DateTimeOffset CollectedUtc { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Status kinds are strings with sentinel defaults: VerKind starts as "?", and AuthStatus and
    /// DbStateKind start as "unknown", so an untouched object reads as unknown and not empty.
    /// </summary>
    public string VerKind { get; set; } = "?";
    public bool? DbReady { get; set; }
    public long? LocalCis { get; set; }
    public long? ServerCis { get; set; }
    public DateTimeOffset? LastSyncUtc { get; set; }
    public string AuthStatus { get; set; } = "unknown";
    public string AuthText { get; set; } = "";
    public string? MatchedLogin { get; set; }
    public string? LdbLogin { get; set; }
    public bool AppliedInEsm { get; set; }
    public string? MatchedPassword { get; set; }
    public string DbStateKind { get; set; } = "unknown";
    public string? DbStateText { get; set; }
    public DateTimeOffset? AuthCheckedUtc { get; set; }
}

public sealed class LmCredProbeResult
{
    public string Login { get; set; } = "";
    public string Source { get; set; } = "";
    public int Status { get; set; }
    /// <summary>
    /// Verdict likewise starts as "unknown", while Status is an int that defaults to 0.
    /// </summary>
    public string Verdict { get; set; } = "unknown";
}
