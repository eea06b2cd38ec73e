// STAND-IN part: the hub's install targets («Целевые версии ПО») and distributions for one cash
// desk. A test's own calls set what the hub holds (SetTarget, AddDistribution, SetSecret); the hub
// answers from that and nothing else: a key without a target is absent from the targets, a version
// without a distribution gets 404.
using System.Security.Cryptography;

namespace Lanterex.HubStub;

public sealed partial class HubStubServer
{
    private readonly Dictionary<string, string> _targets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string FileName, byte[] Content, string Arguments)> _distributions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _secrets = new(StringComparer.Ordinal);

    /// <summary>Sets the target version of a software key; null removes it.</summary>
    public void SetTarget(string key, string? version)
    {
        lock (Gate)
        {
            if (version is null) _targets.Remove(key);
            else _targets[key] = version;
        }
    }

    /// <summary>Adds the installer of one version; «{login}»/«{password}» in arguments take the credential pair.</summary>
    public void AddDistribution(string key, string version, string fileName, byte[] content, string arguments = "")
    {
        lock (Gate) _distributions[key + "/" + version] = (fileName, content, arguments);
    }

    /// <summary>Sets the credential pair «login:password» behind a secrets reference; null removes it.</summary>
    public void SetSecret(string secretsRef, string? pair)
    {
        lock (Gate)
        {
            if (pair is null) _secrets.Remove(secretsRef);
            else _secrets[secretsRef] = pair;
        }
    }

    // The handlers run under Gate (LoopbackServer); the targets go out as a copy, since the
    // answer is written after Gate is released.
    partial void MapDistributions()
    {
        Map("GET", "/api/agent/install-targets", _ => (200, new { targets = new Dictionary<string, string>(_targets) }));
        Map("GET", "/api/agent/distribution", request =>
        {
            var key = request.QueryString["key"] ?? "";
            var version = request.QueryString["version"] ?? "";
            var secretsRef = request.QueryString["secretsRef"];
            if (!_distributions.TryGetValue(key + "/" + version, out var d)) return (404, null);
            return (200, new
            {
                key, version, fileName = d.FileName,
                sha256 = Convert.ToHexString(SHA256.HashData(d.Content)),
                url = $"api/agent/distribution/file?key={Uri.EscapeDataString(key)}&version={Uri.EscapeDataString(version)}",
                arguments = d.Arguments,
                secret = secretsRef is null ? null : _secrets.GetValueOrDefault(secretsRef),
            });
        });
        Map("GET", "/api/agent/distribution/file", request =>
            _distributions.TryGetValue(request.QueryString["key"] + "/" + request.QueryString["version"], out var d)
                ? (200, d.Content)
                : (404, null));
    }
}
