/*
 * Defines the messages around one command. CommandRequest describes what to run, ProgressEvent
 * reports intermediate state, and CommandResult gives the final outcome with its ordered steps;
 * all three share a CommandId string. ManualServiceDto and ScenarioParamsReply are small
 * standalone payloads.
 */
using System;
using System.Collections.Generic;
using Lanterex.Contracts.Scenarios;

namespace Lanterex.Contracts;

public sealed class ManualServiceDto
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public sealed class CommandRequest
{
    public string CommandId { get; set; } = "";
    public CommandType Type { get; set; }
    /// <summary>
    /// Origin is a CommandOrigin enum here but a plain nullable string in CommandResult, so copying
    /// it across needs a conversion.
    /// </summary>
    public CommandOrigin Origin { get; set; }
    public bool DryRun { get; set; }
    public string? Arg { get; set; }
    public string IssuedBy { get; set; } = "";
    public bool OperatorManual { get; set; }
}

public sealed class CommandResult
{
    public string CommandId { get; set; } = "";
    public OperationOutcome Outcome { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset FinishedUtc { get; set; }
    public string Summary { get; set; } = "";
    public List<StepResultDto> Steps { get; set; } = new();
    public List<KktOutcome> KktOutcomes { get; set; } = new();
    public string? Payload { get; set; }
    public string? Origin { get; set; }
}

public sealed class ProgressEvent
{
    public string? CommandId { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string StepTitle { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Every member except StepTitle, Message and TimestampUtc is optional, so an event may carry
    /// only a message, or add an outcome, phase, percent and byte-based rate and time estimates.
    /// </summary>
    public OperationOutcome? Outcome { get; set; }
    public string? Phase { get; set; }
    public int? Percent { get; set; }
    public long? DoneBytes { get; set; }
    public long? TotalBytes { get; set; }
    public long? BytesPerSec { get; set; }
    public int? EtaSec { get; set; }
}

/// <summary>
/// One step of a command run, in the order the steps ran.
/// </summary>
public sealed class StepResultDto
{
    public string Title { get; set; } = "";
    public OperationOutcome Outcome { get; set; }
    public string Message { get; set; } = "";
    public long ElapsedMs { get; set; }
}

public sealed class ScenarioParamsReply
{
    public Dictionary<string, string> Params { get; set; } = new();
}
