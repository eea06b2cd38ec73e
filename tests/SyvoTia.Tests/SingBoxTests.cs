/*
 * Runs the tunnel controller and the probe host against the engine at EnginePath, using local
 * listeners, and checks the JSON the two config builders produce. Live servers point at a
 * listening local port and dead ones at a closed port, so reachability results are predictable.
 * The controller test goes through start, a health pass, a reconnect in local routing and stop,
 * recording every state change. The config tests parse the built JSON and check outbounds, route
 * rules, DNS rules and per-server inbounds.
 */
using System.Text.Json.Nodes;
using SyvoTia.Windows.Config;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;
using SyvoTia.Windows.Probe;
using static SyvoTia.Tests.TestSupport;

namespace SyvoTia.Tests;

public class SingBoxTests
{
    /// <summary>
    /// Local routing needs an absolute rule-set path; the refusal test shows a relative one is
    /// rejected.
    /// </summary>
    private static readonly string RuleSetPath = Path.Combine(AppContext.BaseDirectory, "Assets", "geoip-ru.srs");

    [Fact]
    public async Task Controller_starts_reconnects_and_stops_the_engine_and_drives_the_state_machine()
    {
        using var up = Listening();
        var live = Reality(Port(up));
        var dead = ShadowTls(ClosedPort());
        var machine = new VpnConnectionStateMachine();
        var states = new List<VpnConnectionState>();
        machine.StatusChanged += (_, status) => states.Add(status.State);
        await using var controller = new SingBoxProcessController(machine, EnginePath, WorkDirectory());

        // The live server is the active one; both servers are passed so each gets a diagnostic
        // inbound.
        await controller.StartAsync(new VpnConnectionSnapshot(live, Uuid, VpnRoutingMode.Full), [live, dead]);
        Assert.Equal(VpnConnectionState.Connected, machine.CurrentState);
        // A health pass as MainWindow runs it, through the tunnel's diagnostic inbounds.
        var results = new Dictionary<string, ServerProbeResult>();
        // A single full-catalog batch is probed through controller.ProbeDiagnosticAsync, and each
        // result is stored in results by server key.
        await new HealthCheckController().RunAsync(
            () => new HealthProbeBatch(HealthProbeBatchKind.FullCatalogPeriodic, [live, dead], 0),
            controller.ProbeDiagnosticAsync, _ => { }, (key, result) => results[key] = result, _ => { },
            () => false, new ProbeScheduleSignal(), () => true, default);
        Assert.IsType<ServerProbeResult.Reachable>(results[live.Key]);
        Assert.IsType<ServerProbeResult.Unavailable>(results[dead.Key]);

        // Local routing takes the rule-set file shipped beside the application.
        await controller.ReconnectAsync(new VpnConnectionSnapshot(live, Uuid, VpnRoutingMode.Local), [live]);
        // Reconnect passes through Connecting again, as the recorded sequence below shows.
        Assert.Equal(VpnConnectionState.Connected, machine.CurrentState);
        Assert.IsType<ServerProbeResult.Reachable>(await controller.ProbeDiagnosticAsync(live, default));

        await controller.StopAsync();
        // Start, reconnect and stop each go through their transitional state before settling.
        Assert.Equal(
            [VpnConnectionState.Connecting, VpnConnectionState.Connected, VpnConnectionState.Connecting, VpnConnectionState.Connected,
             VpnConnectionState.Disconnecting, VpnConnectionState.Disconnected],
            states);
        // After stop, probing reports Unavailable rather than throwing, and a clean run leaves
        // LastFailureMessage null.
        Assert.IsType<ServerProbeResult.Unavailable>(await controller.ProbeDiagnosticAsync(live, default));
        Assert.Null(controller.LastFailureMessage);
    }

    [Fact]
    public async Task A_start_that_cannot_run_the_engine_ends_in_error_with_a_message()
    {
        var machine = new VpnConnectionStateMachine();
        var missing = Path.Combine(WorkDirectory(), "no-engine");
        await using var controller = new SingBoxProcessController(machine, missing, WorkDirectory());

        // With no engine at the path, StartAsync throws, the machine ends in Error, and
        // LastFailureMessage says why.
        await Assert.ThrowsAnyAsync<Exception>(() => controller.StartAsync(new VpnConnectionSnapshot(Reality(443), Uuid, VpnRoutingMode.Full), []));
        Assert.Equal(VpnConnectionState.Error, machine.CurrentState);
        Assert.False(string.IsNullOrWhiteSpace(controller.LastFailureMessage));
    }

    [Fact]
    public async Task A_probe_round_measures_each_server_through_its_own_inbound()
    {
        using var up = Listening();
        VpnServer[] servers = [Reality(Port(up)), ShadowTls(ClosedPort())];
        await using var host = new SingBoxProbeHost(EnginePath, WorkDirectory());
        await host.StartAsync(servers, Uuid, default);

        var results = new Dictionary<string, ServerProbeResult>();
        var rounds = 0;
        // The round callback increments rounds, and the loop is given a condition that is true
        // only before the first completed round.
        await new ServerProbeController().RunAsync(
            () => servers, host.ProbeAsync, _ => { }, (key, result) => results[key] = result, _ => rounds++,
            () => rounds == 0, () => false, new ProbeScheduleSignal(), default);
        // The reachable server reports a round-trip time of at least 1 ms; the closed port reports
        // Unavailable.
        Assert.True(Assert.IsType<ServerProbeResult.Reachable>(results[servers[0].Key]).RttMs >= 1);
        Assert.IsType<ServerProbeResult.Unavailable>(results[servers[1].Key]);

        await host.StopAsync();
        // After StopAsync, probing reports Unavailable instead of throwing.
        Assert.IsType<ServerProbeResult.Unavailable>(await host.ProbeAsync(servers[0], default));
        // A host whose engine cannot start leaves the loop running and every server unavailable.
        await using var broken = new SingBoxProbeHost(Path.Combine(WorkDirectory(), "no-engine"), WorkDirectory());
        await broken.StartAsync(servers, Uuid, default);
        Assert.IsType<ServerProbeResult.Unavailable>(await broken.ProbeAsync(servers[0], default));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(true, true)]
    public void Tunnel_config_routes_by_mode_and_chains_the_transport(bool local, bool shadowTls)
    {
        var mode = local ? VpnRoutingMode.Local : VpnRoutingMode.Full;
        var server = shadowTls ? ShadowTls(443) : Reality(443);
        var config = JsonNode.Parse(SingBoxConfigBuilder.Build(
            new VpnConnectionSnapshot(server, Uuid, mode), mode == VpnRoutingMode.Local ? RuleSetPath : null))!;
        var outbounds = config["outbounds"]!.AsArray().ToDictionary(item => (string)item!["tag"]!);
        var proxy = outbounds["proxy"]!;
        // The proxy outbound is vless with the identity. A ShadowTls server detours through
        // "shadowtls-out" (version 3, password, server name); a Reality server keeps its public
        // key and flow on proxy itself.
        Assert.Equal(("vless", Uuid), ((string?)proxy["type"], (string?)proxy["uuid"]));
        if (shadowTls)
        {
            Assert.Equal("shadowtls-out", (string?)proxy["detour"]);
            Assert.Equal((3, "secret", "www.example.org"), ((int?)outbounds["shadowtls-out"]!["version"],
                (string?)outbounds["shadowtls-out"]!["password"], (string?)outbounds["shadowtls-out"]!["tls"]!["server_name"]));
        }
        else
            Assert.Equal(("pk", "xtls-rprx-vision"), ((string?)proxy["tls"]!["reality"]!["public_key"], (string?)proxy["flow"]));

        var route = config["route"]!;
        var direct = route["rules"]!.AsArray().Where(rule => (string?)rule!["outbound"] == "direct").Select(rule => rule!.ToJsonString()).ToArray();
        // Unmatched traffic goes to proxy and loopback always goes direct. Local mode adds the
        // rule set, the "ru" and "xn--p1ai" suffixes and a second DNS rule, and for ShadowTls it
        // also sends the handshake domain direct.
        Assert.Equal("proxy", (string?)route["final"]);
        Assert.Contains("{\"ip_cidr\":[\"127.0.0.1/32\"],\"outbound\":\"direct\"}", direct);
        Assert.Equal(local, direct.Contains("{\"rule_set\":\"geoip-ru\",\"outbound\":\"direct\"}"));
        Assert.Equal(local, direct.Contains("{\"domain_suffix\":[\"ru\",\"xn--p1ai\"],\"outbound\":\"direct\"}"));
        Assert.Equal(local && shadowTls, direct.Contains("{\"domain\":[\"www.example.org\"],\"outbound\":\"direct\"}"));
        Assert.Equal(local ? RuleSetPath : null, (string?)route["rule_set"]?[0]?["path"]);
        Assert.Equal(local ? 2 : 1, config["dns"]!["rules"]!.AsArray().Count);
    }

    [Theory]
    [InlineData(true, null, Uuid)]
    [InlineData(true, "Assets/geoip-ru.srs", Uuid)]
    [InlineData(false, null, " ")]
    public void Tunnel_config_refuses_local_routing_without_an_absolute_rule_set_and_a_blank_identity(bool local, string? ruleSet, string uuid) =>
        Assert.ThrowsAny<ArgumentException>(() => SingBoxConfigBuilder.Build(
            new VpnConnectionSnapshot(Reality(443), uuid, local ? VpnRoutingMode.Local : VpnRoutingMode.Full), ruleSet));

    [Fact]
    public void Diagnostic_and_probe_inbounds_each_lead_to_their_own_server()
    {
        VpnServer[] servers = [Reality(1443), ShadowTls(2443)];
        // The tunnel's diagnostic inbounds and the probe host config use the same per-server
        // layout under different tag prefixes. Each server gets a loopback SOCKS inbound on its
        // own port, routed to an outbound for that server alone. ShadowTls servers also get their
        // own per-port shadow detour.
        var tunnel = JsonNode.Parse(SingBoxConfigBuilder.Build(
            new VpnConnectionSnapshot(servers[0], Uuid, VpnRoutingMode.Full), null, [(servers[0], 50001), (servers[1], 50002)]))!;
        var probe = JsonNode.Parse(ProbeHostConfigBuilder.Build([(servers[0], 50001), (servers[1], 50002)], Uuid))!;

        foreach (var (config, inboundPrefix, outboundPrefix, shadowPrefix) in new[]
                 {
                     (tunnel, "diagnostic-in-", "diagnostic-", "diagnostic-shadow-"),
                     (probe, "in-", "probe-", "shadow-")
                 })
        {
            var outbounds = config["outbounds"]!.AsArray().ToDictionary(item => (string)item!["tag"]!);
            var rules = config["route"]!["rules"]!.AsArray();
            foreach (var (server, port) in new[] { (servers[0], 50001), (servers[1], 50002) })
            {
                var inbound = config["inbounds"]!.AsArray().Single(item => (string?)item!["tag"] == inboundPrefix + port)!;
                Assert.Equal(("socks", "127.0.0.1", port), ((string?)inbound["type"], (string?)inbound["listen"], (int?)inbound["listen_port"]));
                // The rule for an inbound comes before any catch-all rule.
                var index = rules.Select(rule => rule!["inbound"]?[0]?.GetValue<string>()).ToList().IndexOf(inboundPrefix + port);
                Assert.Equal(outboundPrefix + port, (string?)rules[index]!["outbound"]);
                // With two servers, this puts both inbound rules at positions 0 and 1, ahead of
                // any other rule.
                Assert.True(index < 2);
                var outbound = outbounds[outboundPrefix + port]!;
                Assert.Equal((server.Port, Uuid), ((int?)outbound["server_port"], (string?)outbound["uuid"]));
                Assert.Equal(server.Transport is ShadowTlsTransport ? shadowPrefix + port : null, (string?)outbound["detour"]);
            }
        }
        // Traffic the probe config does not match goes to "probe-direct".
        Assert.Equal("probe-direct", (string?)probe["route"]!["final"]);
    }
}
