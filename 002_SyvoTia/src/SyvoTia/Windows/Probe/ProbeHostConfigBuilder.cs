using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoTia.Windows.Domain;

namespace SyvoTia.Windows.Probe;

internal static class ProbeHostConfigBuilder
{
    internal static string Build(
        IReadOnlyList<(VpnServer Server, int Port)> endpoints, string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid))
            throw new ArgumentException("Missing connection identity.", nameof(uuid));
        var inbounds = new JsonArray();
        var outbounds = new JsonArray
        {
            new JsonObject { ["type"] = "direct", ["tag"] = "probe-direct" }
        };
        var rules = new JsonArray();

        // Tags are derived from the local port, so each endpoint needs a distinct port to keep its
        // tags unique; port 20801 gives in-20801 and probe-20801.
        foreach (var (server, port) in endpoints)
        {
            var outboundTag = $"probe-{port}";
            inbounds.Add(new JsonObject
            {
                ["type"] = "socks",
                ["tag"] = $"in-{port}",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = port
            });
            // The rule ties this listener to its outbound, so traffic sent to a port reaches only
            // that endpoint's server.
            rules.Add(new JsonObject
            {
                ["inbound"] = new JsonArray($"in-{port}"),
                ["outbound"] = outboundTag
            });

            switch (server.Transport)
            {
                // Reality uses a single vless outbound whose TLS block carries the server name,
                // the uTLS fingerprint, the public key and the short id.
                case RealityTransport reality:
                    outbounds.Add(new JsonObject
                    {
                        ["type"] = "vless",
                        ["tag"] = outboundTag,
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
                    });
                    break;
                // ShadowTLS needs two outbounds: a shadowtls one that performs the TLS handshake
                // under the given handshake name, and a vless one with the probe tag whose detour
                // sends its traffic through the shadowtls outbound. Both point at the same server
                // host and port.
                case ShadowTlsTransport shadow:
                    var shadowTag = $"shadow-{port}";
                    outbounds.Add(new JsonObject
                    {
                        ["type"] = "shadowtls",
                        ["tag"] = shadowTag,
                        ["server"] = server.Host,
                        ["server_port"] = server.Port,
                        ["version"] = 3,
                        ["password"] = shadow.Password,
                        ["tls"] = new JsonObject
                        {
                            ["enabled"] = true,
                            ["server_name"] = shadow.Handshake
                        }
                    });
                    outbounds.Add(new JsonObject
                    {
                        ["type"] = "vless",
                        ["tag"] = outboundTag,
                        ["server"] = server.Host,
                        ["server_port"] = server.Port,
                        ["uuid"] = uuid,
                        ["detour"] = shadowTag
                    });
                    break;
                default:
                    // Throwing here discards everything built for earlier endpoints, so one
                    // unknown transport fails the whole build.
                    throw new ArgumentException("Unsupported VPN transport.", nameof(endpoints));
            }
        }

        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = "probe-direct" }
        };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
