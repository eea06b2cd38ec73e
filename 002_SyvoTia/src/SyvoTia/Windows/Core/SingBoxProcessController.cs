using System.Diagnostics;
using SyvoTia.Windows.Config;
using SyvoTia.Windows.Domain;
using SyvoTia.Windows.Probe;

namespace SyvoTia.Windows.Core;

/// <summary>
/// Runs the tunnel: writes SingBoxConfigBuilder's config, keeps one sing-box process and drives
/// the connection state machine through every step, including an engine that dies on its own.
/// The config also opens a diagnostic SOCKS inbound per catalog server, which health checks use
/// to measure servers through the running engine.
/// </summary>
internal sealed class SingBoxProcessController : IAsyncDisposable
{
	private const string ConfigFileName = "config.json";
	private const string StartFailedMessage = "Не удалось запустить VPN.";
	private const string ExitedMessage = "VPN-соединение прервано.";

	private readonly VpnConnectionStateMachine _stateMachine;
	private readonly string _enginePath;
	private readonly string _workDirectory;
	private readonly (string Host, int Port) _probeTarget;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private Process? _process;
	private Dictionary<string, int> _diagnosticPorts = new(StringComparer.Ordinal);

	/// <summary>
	/// The engine defaults to sing-box.exe beside the application, its config folder to
	/// %LOCALAPPDATA%\SyvoTia\sing-box.
	/// </summary>
	internal SingBoxProcessController(
		VpnConnectionStateMachine stateMachine,
		string? enginePath = null,
		string? workDirectory = null,
		(string Host, int Port)? probeTarget = null)
	{
		_stateMachine = stateMachine;
		_enginePath = enginePath ?? SingBoxEngine.DefaultPath;
		_workDirectory = workDirectory ?? SingBoxEngine.DefaultWorkDirectory;
		_probeTarget = probeTarget ?? Socks5Probe.DefaultTarget;
	}

	/// <summary>
	/// The error text of the last failed start or of an engine that stopped by itself; cleared
	/// when a new start begins.
	/// </summary>
	internal string? LastFailureMessage { get; private set; }

	internal Task StartAsync(VpnConnectionSnapshot snapshot, IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken = default) =>
		RunAsync(snapshot, servers, cancellationToken);

	/// <summary>
	/// Replaces the running engine with one for the new snapshot; the state passes through
	/// Connecting, and a failure leaves no tunnel and the Error state.
	/// </summary>
	internal Task ReconnectAsync(VpnConnectionSnapshot snapshot, IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken = default) =>
		RunAsync(snapshot, servers, cancellationToken);

	internal async Task StopAsync()
	{
		await _gate.WaitAsync();
		try
		{
			if (_process is null) return;
			_stateMachine.TransitionTo(VpnConnectionState.Disconnecting);
			await StopProcessAsync();
			_stateMachine.TransitionTo(VpnConnectionState.Disconnected);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Probes a server through the running engine's diagnostic inbound; without a tunnel, or for a
	/// server the tunnel was not started with, the server counts as unavailable.
	/// </summary>
	internal Task<ServerProbeResult> ProbeDiagnosticAsync(VpnServer server, CancellationToken cancellationToken) =>
		_diagnosticPorts.TryGetValue(server.Key, out var port)
			? Socks5Probe.ProbeAsync(port, _probeTarget, cancellationToken)
			: Task.FromResult(Socks5Probe.Unavailable());

	public async ValueTask DisposeAsync() => await StopAsync();

	private async Task RunAsync(VpnConnectionSnapshot snapshot, IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			_stateMachine.TransitionTo(VpnConnectionState.Connecting);
			LastFailureMessage = null;
			await StopProcessAsync();
			try
			{
				var ports = SingBoxEngine.FreeLoopbackPorts(servers.Count);
				var endpoints = servers.Select((server, index) => (Server: server, Port: ports[index])).ToArray();
				// Only Local routing needs the rule-set file; a missing file fails the start with its
				// own message.
				var ruleSet = snapshot.RoutingMode == VpnRoutingMode.Local ? GeoIpRuleSet.ResolvePublishedPath() : null;
				var config = SingBoxConfigBuilder.Build(snapshot, ruleSet, endpoints);
				var process = await SingBoxEngine.StartAsync(_enginePath, _workDirectory, ConfigFileName, config, ports, cancellationToken);
				var diagnosticPorts = new Dictionary<string, int>(StringComparer.Ordinal);
				foreach (var (server, port) in endpoints) diagnosticPorts[server.Key] = port;
				_diagnosticPorts = diagnosticPorts;
				// Set before events are enabled, so an engine that has already died is reported.
				_process = process;
				process.Exited += OnProcessExited;
				process.EnableRaisingEvents = true;
				_stateMachine.TransitionTo(VpnConnectionState.Connected);
			}
			catch (OperationCanceledException)
			{
				_stateMachine.TransitionTo(VpnConnectionState.Disconnected);
				throw;
			}
			catch (Exception exception)
			{
				// Only InvalidOperationException carries a message written for the user.
				LastFailureMessage = exception is InvalidOperationException ? exception.Message : StartFailedMessage;
				_stateMachine.TransitionTo(VpnConnectionState.Error);
				throw;
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Clears the fields first, so the exit of a process stopped on purpose is not taken for a
	/// failure.
	/// </summary>
	private async Task StopProcessAsync()
	{
		var process = _process;
		_process = null;
		_diagnosticPorts = new Dictionary<string, int>(StringComparer.Ordinal);
		if (process is null) return;
		process.Exited -= OnProcessExited;
		await SingBoxEngine.StopAsync(process);
	}

	private void OnProcessExited(object? sender, EventArgs e)
	{
		if (sender is null || Interlocked.CompareExchange(ref _process, null, (Process)sender) != sender) return;
		_diagnosticPorts = new Dictionary<string, int>(StringComparer.Ordinal);
		LastFailureMessage = ExitedMessage;
		_stateMachine.TransitionTo(VpnConnectionState.Error);
	}
}
