/*
 * Serialises each agent-hub contract and reads it back with web options, then checks that nested
 * lists, enums, records and the command argument survive. It also pins CommandType's numeric wire
 * value and how strictly the clean-log argument is parsed.
 */
using System.Text.Json;
using Lanterex.Contracts.Scenarios;

namespace Lanterex.Contracts.Tests;

// The status, heartbeat and command contracts as they travel: System.Text.Json with web (camelCase) names.
public class WireContractsTests
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serialise and deserialise with the same options; the result is a new object, so every
    /// asserted value crossed the wire.
    /// </summary>
    private static T RoundTrip<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Wire), Wire)!;

    [Fact]
    public void AgentStatus_RoundTripsServicesProgramsKktAndAdapters()
    {
        var back = RoundTrip(new AgentStatus
        {
            AgentId = "a1",
            Mode = "esm",
            Services = { new ServiceStatusDto { Name = "esm-cm", State = ServiceState.Running, Manageable = false } },
            InstalledPrograms = [new InstalledProgramDto { Name = "МойСклад", Version = "1.2" }],
            Kkt = new KktStatusDto { SerialNumber = "00123456", TaxSystems = ["osn"], Presence = KktPresence.AbsentConfirmed },
            Inventory = new InventoryDto
            {
                NetworkAdapters = [new NetworkAdapterDto { Name = "eth0", Kind = NetworkAdapterKind.Wifi, Ips = { "10.0.0.2" } }],
            },
        });

        Assert.Equal(("a1", "esm"), (back.AgentId, back.Mode));
        var service = Assert.Single(back.Services);
        Assert.Equal(("esm-cm", ServiceState.Running, false), (service.Name, service.State, service.Manageable));
        Assert.Equal("1.2", Assert.Single(back.InstalledPrograms!).Version);
        Assert.Equal(("00123456", "osn", KktPresence.AbsentConfirmed),
            (back.Kkt!.SerialNumber, Assert.Single(back.Kkt.TaxSystems), back.Kkt.Presence));
        var adapter = Assert.Single(back.Inventory!.NetworkAdapters!);
        Assert.Equal((NetworkAdapterKind.Wifi, "10.0.0.2"), (adapter.Kind, Assert.Single(adapter.Ips)));
    }

    [Fact]
    public void Heartbeat_RepliesAndPingRoundTrip()
    {
        var reply = RoundTrip(new HeartbeatReply
        {
            ShortId = 7,
            ButtonScenarios = [BuiltinScenarios.TspiotHealId],
            AppProfile = new AppProfileDto { Key = "moysklad", ProcessNames = ["ms.exe"] },
            AgentLogRetainDays = 14,
        });
        var ping = RoundTrip(new AgentPing { AgentId = "a1", Fingerprint = "fp", AgentMemMb = 80 });

        Assert.Equal((7, BuiltinScenarios.TspiotHealId, "ms.exe", 14),
            (reply.ShortId, Assert.Single(reply.ButtonScenarios!), Assert.Single(reply.AppProfile!.ProcessNames!), reply.AgentLogRetainDays));
        Assert.Equal(("a1", "fp", 80), (ping.AgentId, ping.Fingerprint, ping.AgentMemMb));
    }

    [Fact]
    public void Command_RequestCarriesTheLogCleanArgAndResultCarriesStepsAndKktOutcomes()
    {
        var request = RoundTrip(new CommandRequest
        {
            CommandId = "c1",
            Type = CommandType.CleanAgentLog,
            Origin = CommandOrigin.PassiveDetection,
            Arg = AgentLogCleanRequest.ToArg(true, 14),
        });
        var result = RoundTrip(new CommandResult
        {
            CommandId = "c1",
            Outcome = OperationOutcome.NeedsConfirmation,
            Steps = { new StepResultDto { Title = "очистка", Outcome = OperationOutcome.Partial, ElapsedMs = 12 } },
            KktOutcomes = { new KktOutcome(true, false, true, "atol", "usb", "занята") },
        });

        Assert.Equal((CommandType.CleanAgentLog, CommandOrigin.PassiveDetection), (request.Type, request.Origin));
        var clean = AgentLogCleanRequest.Parse(request.Arg)!;
        Assert.Equal((true, 14), (clean.DryRun, clean.RetainDays));
        Assert.Equal(OperationOutcome.NeedsConfirmation, result.Outcome);
        var step = Assert.Single(result.Steps);
        Assert.Equal(("очистка", OperationOutcome.Partial, 12L), (step.Title, step.Outcome, step.ElapsedMs));
        Assert.Equal(new KktOutcome(true, false, true, "atol", "usb", "занята"), Assert.Single(result.KktOutcomes));
    }

    // Commands travel as numbers; members from EspRegister on are implicit, so a member inserted
    // in the middle would shift FirewallToggle.
    [Fact]
    public void CommandType_KeepsItsWireNumber()
    {
        var request = JsonSerializer.Deserialize<CommandRequest>("""{"type":50}""", Wire)!;

        Assert.Equal(CommandType.FirewallToggle, request.Type);
    }

    /// <summary>
    /// Parse returns null for blank text, broken JSON, a non-object, a non-boolean dryRun, and a
    /// wrong-case name. A non-integer retainDays only loses that field. With a repeated dryRun the
    /// last value wins.
    /// </summary>
    [Theory]
    [InlineData("  ", null, null)]
    [InlineData("{", null, null)]
    [InlineData("[true]", null, null)]
    [InlineData("""{"dryRun":"true"}""", null, null)]
    [InlineData("""{"DryRun":true}""", null, null)]
    [InlineData("""{"dryRun":true,"retainDays":1.5}""", true, null)]
    [InlineData("""{"dryRun":true,"dryRun":false,"retainDays":7}""", false, 7)]
    public void AgentLogClean_ParseNeedsABooleanDryRun(string? arg, bool? dryRun, int? retainDays)
    {
        var parsed = AgentLogCleanRequest.Parse(arg);

        Assert.Equal(dryRun, parsed?.DryRun);
        Assert.Equal(retainDays, parsed?.RetainDays);
    }
}
