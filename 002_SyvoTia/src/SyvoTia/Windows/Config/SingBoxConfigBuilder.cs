/*
 * Turns a VPN connection snapshot into one indented JSON configuration string for a TUN-based
 * proxy engine. Build checks the snapshot and picks an outbound chain from the server's transport
 * type. It then adds a direct outbound and a single TUN inbound, and asks BuildRoute and BuildDns
 * for the routing and resolver sections, which both depend on the routing mode. Optional
 * diagnostic endpoints are added last by AddDiagnosticEndpoints, which changes the already-built
 * inbound, outbound and rule arrays. The sections refer to each other through shared tag strings
 * such as "proxy", "direct", "dns-direct" and "dns-remote".
 */
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyvoTia.Windows.Config;

internal static class SingBoxConfigBuilder
{
    /// <summary>
    /// Tag of the main outbound. The route's final target and the remote DNS server's detour both
    /// name it, so all three must stay in step.
    /// </summary>
    private const string ProxyTag = "proxy";
    /// <summary>
    /// Tag of the primary ShadowTLS hop. The main vless outbound reaches the server through this
    /// hop by naming it as its detour.
    /// </summary>
    private const string ShadowTlsTag = "shadowtls-out";

    /// <summary>
    /// These domains go to the direct resolver in BuildDns and to the direct outbound in
    /// BuildRoute, so lookups and traffic for them skip the tunnel.
    /// </summary>
    private static readonly string[] BackendDomains =
    [
        "prod.backend.example",
        "proxy.backend.example",
        "test.backend.example",
        "proxy-test.backend.example"
    ];

    /// <summary>
    /// localRuleSetPath is read only in Local mode, where it must be absolute. Each
    /// diagnosticEndpoints entry adds its own local SOCKS listener. Throws ArgumentException for a
    /// blank XrayUuid or an unhandled transport type.
    /// </summary>
    internal static string Build(
        VpnConnectionSnapshot snapshot,
        string? localRuleSetPath = null,
        IReadOnlyList<(VpnServer Server, int Port)>? diagnosticEndpoints = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var server = snapshot.Server;
        // Every vless outbound reuses this uuid, including the diagnostic ones, so a blank value
        // is rejected before anything is built.
        if (string.IsNullOrWhiteSpace(snapshot.XrayUuid))
            throw new ArgumentException("A VPN snapshot is incomplete.", nameof(snapshot));
        var outbounds = server.Transport switch
        {
            RealityTransport reality => BuildRealityOutbounds(server, snapshot.XrayUuid, reality),
            ShadowTlsTransport shadowTls => BuildShadowTlsOutbounds(server, snapshot.XrayUuid, shadowTls),
            _ => throw new ArgumentException("The VPN transport is unsupported.", nameof(snapshot))
        };
        // Route rules point at the "direct" tag. It is appended before any diagnostic outbounds,
        // so it follows the main chain.
        outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });

        var inbounds = new JsonArray
        {
            new JsonObject
            {
                // The route's first rule matches the "tun-in" tag to sniff traffic from this
                // inbound. The /30 gives the interface a four-address private range.
                ["type"] = "tun",
                ["tag"] = "tun-in",
                ["address"] = new JsonArray("172.19.0.1/30"),
                ["mtu"] = 1500,
                ["dns_mode"] = "hijack",
                ["auto_route"] = true,
                ["strict_route"] = true,
                ["stack"] = "mixed"
            }
        };

        var route = BuildRoute(server, snapshot.RoutingMode, localRuleSetPath);
        // This call must come after BuildRoute, because it inserts rules into the rules array that
        // BuildRoute returns.
        if (diagnosticEndpoints is not null)
            AddDiagnosticEndpoints(diagnosticEndpoints, snapshot.XrayUuid, inbounds, outbounds, route);

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
            ["dns"] = BuildDns(snapshot.RoutingMode),
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["route"] = route
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static void AddDiagnosticEndpoints(
        IReadOnlyList<(VpnServer Server, int Port)> endpoints,
        string uuid,
        JsonArray inbounds,
        JsonArray outbounds,
        JsonObject route)
    {
        // BuildRoute always creates "rules", so the null-forgiving access holds here.
        var routeRules = route["rules"]!.AsArray();
        foreach (var endpoint in endpoints)
        {
            var outboundTag = $"diagnostic-{endpoint.Port}";
            var inboundTag = $"diagnostic-in-{endpoint.Port}";
            inbounds.Add(new JsonObject
            {
                ["type"] = "socks",
                ["tag"] = inboundTag,
                ["listen"] = "127.0.0.1",
                ["listen_port"] = endpoint.Port,
            });
            // Inserting at index 0 lets the listener match win over the sniff, bypass and final
            // rules. With ports 1080 then 1081, the 1081 rule ends up first, because each insert
            // pushes earlier ones down.
            routeRules.Insert(0, new JsonObject
            {
                ["inbound"] = new JsonArray(inboundTag),
                ["outbound"] = outboundTag,
            });

            // The local listen port is endpoint.Port, while the remote port comes from
            // endpoint.Server.Port. The outbound chain mirrors the primary builders but uses
            // port-based tags.
            switch (endpoint.Server.Transport)
            {
                case RealityTransport reality:
                    outbounds.Add(new JsonObject
                    {
                        ["type"] = "vless",
                        ["tag"] = outboundTag,
                        ["server"] = endpoint.Server.Host,
                        ["server_port"] = endpoint.Server.Port,
                        ["uuid"] = uuid,
                        ["flow"] = reality.Flow,
                        ["tls"] = new JsonObject
                        {
                            ["enabled"] = true,
                            ["server_name"] = reality.ServerName,
                            ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = reality.Fingerprint },
                            ["reality"] = new JsonObject
                            {
                                ["enabled"] = true,
                                ["public_key"] = reality.PublicKey,
                                ["short_id"] = reality.ShortId,
                            },
                        },
                    });
                    break;
                case ShadowTlsTransport shadowTls:
                    // The hop gets a per-port tag, so this endpoint's vless detour reaches its own
                    // server rather than the main ShadowTLS hop.
                    var shadowTag = $"diagnostic-shadow-{endpoint.Port}";
                    outbounds.Add(new JsonObject
                    {
                        ["type"] = "shadowtls",
                        ["tag"] = shadowTag,
                        ["server"] = endpoint.Server.Host,
                        ["server_port"] = endpoint.Server.Port,
                        ["version"] = 3,
                        ["password"] = shadowTls.Password,
                        ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = shadowTls.Handshake },
                    });
                    outbounds.Add(new JsonObject
                    {
                        ["type"] = "vless",
                        ["tag"] = outboundTag,
                        ["server"] = endpoint.Server.Host,
                        ["server_port"] = endpoint.Server.Port,
                        ["uuid"] = uuid,
                        ["detour"] = shadowTag,
                    });
                    break;
                default:
                    // Throwing here makes Build throw, so no partially filled configuration is
                    // returned.
                    throw new ArgumentException("Unsupported VPN transport.", nameof(endpoints));
            }
        }
    }

    /// <summary>
    /// Rules are checked in order. Backend domains always resolve through dns-direct, and in Local
    /// mode the listed suffixes do too. All other names fall to dns-remote, which is reached
    /// through the proxy outbound.
    /// </summary>
    private static JsonObject BuildDns(VpnRoutingMode mode)
    {
        var rules = new JsonArray
        {
            new JsonObject { ["domain"] = ToJsonArray(BackendDomains), ["server"] = "dns-direct", ["disable_cache"] = false }
        };
        // This suffix list matches the one in BuildRoute, so names that resolve directly are also
        // routed directly.
        if (mode == VpnRoutingMode.Local)
        {
            rules.Add(new JsonObject
            {
                ["domain_suffix"] = new JsonArray("ru", "xn--p1ai"),
                ["server"] = "dns-direct"
            });
        }
        return new JsonObject
        {
            ["servers"] = new JsonArray
            {
                new JsonObject { ["type"] = "udp", ["tag"] = "dns-remote", ["server"] = "1.1.1.1", ["server_port"] = 53, ["detour"] = ProxyTag },
                new JsonObject { ["type"] = "udp", ["tag"] = "dns-direct", ["server"] = "77.88.8.8", ["server_port"] = 53 }
            },
            ["rules"] = rules,
            ["final"] = "dns-remote",
            ["strategy"] = "prefer_ipv4"
        };
    }

    private static JsonObject BuildRoute(VpnServer server, VpnRoutingMode mode, string? localRuleSetPath)
    {
        var rules = new JsonArray
        {
            new JsonObject { ["inbound"] = new JsonArray("tun-in"), ["action"] = "sniff" },
            new JsonObject { ["protocol"] = new JsonArray("dns"), ["action"] = "hijack-dns" },
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" },
            new JsonObject { ["domain"] = ToJsonArray(BackendDomains), ["outbound"] = "direct" },
            new JsonObject { ["ip_cidr"] = new JsonArray($"{server.Host}/32"), ["outbound"] = "direct" }
        };

        // Outbounds resolve domain names such as server hosts through dns-direct, not the
        // tunnelled resolver.
        var route = new JsonObject
        {
            ["rules"] = rules,
            ["final"] = ProxyTag,
            ["auto_detect_interface"] = true,
            ["default_domain_resolver"] = "dns-direct"
        };

        // Full returns the base rules unchanged, and any other mode value throws.
        switch (mode)
        {
            case VpnRoutingMode.Full:
                return route;
            case VpnRoutingMode.Local:
                // The path is validated only in Local mode; in Full mode it is never read.
                var ruleSetPath = ValidateLocalRuleSetPath(localRuleSetPath);
                // These two addresses are sent direct in Local mode, ahead of the rule-set and
                // suffix rules.
                rules.Add(new JsonObject
                {
                    ["ip_cidr"] = new JsonArray("1.1.1.1/32", "1.0.0.1/32"),
                    ["outbound"] = "direct"
                });
                // The ShadowTLS handshake domain is sent direct only when it is non-blank. Reality
                // servers get no such rule.
                if (server.Transport is ShadowTlsTransport shadowTls && !string.IsNullOrWhiteSpace(shadowTls.Handshake))
                {
                    rules.Add(new JsonObject
                    {
                        ["domain"] = new JsonArray(shadowTls.Handshake),
                        ["outbound"] = "direct"
                    });
                }
                // The "geoip-ru" name must match the tag of the rule set declared below.
                rules.Add(new JsonObject { ["rule_set"] = "geoip-ru", ["outbound"] = "direct" });
                rules.Add(new JsonObject
                {
                    ["domain_suffix"] = new JsonArray("ru", "xn--p1ai"),
                    ["outbound"] = "direct"
                });
                // This declares the local rule set as a binary file at the validated absolute
                // path.
                route["rule_set"] = new JsonArray(new JsonObject
                {
                    ["tag"] = "geoip-ru",
                    ["type"] = "local",
                    ["format"] = "binary",
                    ["path"] = ruleSetPath
                });
                return route;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), "Unsupported VPN routing mode.");
        }
    }

    /// <summary>
    /// Returns the input unchanged. Relative paths such as "rules\geo.srs" and drive-relative ones
    /// such as "C:geo.srs" fail Path.IsPathFullyQualified and throw.
    /// </summary>
    private static string ValidateLocalRuleSetPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Local routing requires an absolute geoip rule-set path.", nameof(path));
        return path;
    }

    /// <summary>
    /// Wraps each string as a JSON value; an empty sequence yields an empty array.
    /// </summary>
    private static JsonArray ToJsonArray(IEnumerable<string> values) =>
        new(values.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray());

    /// <summary>
    /// Builds a single vless outbound tagged proxy that carries the Reality TLS settings, including
    /// the uTLS fingerprint, public key and short id.
    /// </summary>
    private static JsonArray BuildRealityOutbounds(VpnServer server, string uuid, RealityTransport reality) =>
        new()
        {
            new JsonObject
            {
                ["type"] = "vless",
                ["tag"] = ProxyTag,
                ["server"] = server.Host,
                ["server_port"] = server.Port,
                ["uuid"] = uuid,
                ["flow"] = reality.Flow,
                ["tls"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["server_name"] = reality.ServerName,
                    ["utls"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["fingerprint"] = reality.Fingerprint
                    },
                    ["reality"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["public_key"] = reality.PublicKey,
                        ["short_id"] = reality.ShortId
                    }
                }
            }
        };

    /// <summary>
    /// Builds two outbounds for the same host and port: a version 3 ShadowTLS hop first, then a
    /// vless outbound tagged proxy that connects through that hop as its detour.
    /// </summary>
    private static JsonArray BuildShadowTlsOutbounds(VpnServer server, string uuid, ShadowTlsTransport shadowTls) =>
        new()
        {
            new JsonObject
            {
                ["type"] = "shadowtls",
                ["tag"] = ShadowTlsTag,
                ["server"] = server.Host,
                ["server_port"] = server.Port,
                ["version"] = 3,
                ["password"] = shadowTls.Password,
                ["tls"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["server_name"] = shadowTls.Handshake
                }
            },
            new JsonObject
            {
                ["type"] = "vless",
                ["tag"] = ProxyTag,
                ["server"] = server.Host,
                ["server_port"] = server.Port,
                ["uuid"] = uuid,
                ["detour"] = ShadowTlsTag
            }
        };
}
