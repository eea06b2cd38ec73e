using System.ComponentModel;
using System.Diagnostics;
using SyvoTia.Windows.Core;
using SyvoTia.Windows.Domain;

namespace SyvoTia.Windows.Probe;

/// <summary>
/// A second sing-box, run while no tunnel is up, with one SOCKS inbound per server
/// (ProbeHostConfigBuilder), so every server can be measured without connecting to it.
/// </summary>
internal sealed class SingBoxProbeHost : IAsyncDisposable
{
    private const string ConfigFileName = "probe-config.json";

    private readonly string _enginePath;
    private readonly string _workDirectory;
    private readonly (string Host, int Port) _probeTarget;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private Dictionary<string, int> _ports = new(StringComparer.Ordinal);

    internal SingBoxProbeHost(string? enginePath = null, string? workDirectory = null, (string Host, int Port)? probeTarget = null)
    {
        _enginePath = enginePath ?? SingBoxEngine.DefaultPath;
        _workDirectory = workDirectory ?? SingBoxEngine.DefaultWorkDirectory;
        _probeTarget = probeTarget ?? Socks5Probe.DefaultTarget;
    }

    /// <summary>
    /// Replaces any running host with one for these servers. A host that cannot start is not an
    /// error here: the probe loop has no handler for one, and every probe then reports the server
    /// as unavailable.
    /// </summary>
    internal async Task StartAsync(IReadOnlyList<VpnServer> servers, string uuid, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await StopProcessAsync();
            if (servers.Count == 0) return;
            var ports = SingBoxEngine.FreeLoopbackPorts(servers.Count);
            var endpoints = servers.Select((server, index) => (Server: server, Port: ports[index])).ToArray();
            var config = ProbeHostConfigBuilder.Build(endpoints, uuid);
            try
            {
                _process = await SingBoxEngine.StartAsync(_enginePath, _workDirectory, ConfigFileName, config, ports, cancellationToken);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or IOException)
            {
                return;
            }
            var byKey = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (server, port) in endpoints) byKey[server.Key] = port;
            _ports = byKey;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal Task<ServerProbeResult> ProbeAsync(VpnServer server, CancellationToken cancellationToken) =>
        _ports.TryGetValue(server.Key, out var port)
            ? Socks5Probe.ProbeAsync(port, _probeTarget, cancellationToken)
            : Task.FromResult(Socks5Probe.Unavailable());

    internal async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopProcessAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private async Task StopProcessAsync()
    {
        var process = _process;
        _process = null;
        _ports = new Dictionary<string, int>(StringComparer.Ordinal);
        if (process is not null) await SingBoxEngine.StopAsync(process);
    }
}
