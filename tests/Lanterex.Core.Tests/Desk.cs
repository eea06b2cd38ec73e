using Lanterex.CashDeskStub;
using Lanterex.Contracts;
using Lanterex.Core.Config;
using Lanterex.Core.Kkt;
using Lanterex.Core.Orchestration;
using Lanterex.Core.Scenarios;
using Lanterex.Core.Services;
using Lanterex.HubStub;

namespace Lanterex.Core.Tests;

/// <summary>
/// A working cash desk for recovery runs: the hub, register and marking-module stand-ins on loopback,
/// and a machine whose services run, with ЕСМ 1.6.3.2 and ЛМ ЧЗ 2.1.0 installed and the cash app
/// holding the register's channel.
/// </summary>
internal sealed class Desk : IDisposable
{
    public readonly HubStubServer Hub = new();
    public readonly KktDeviceServer Kkt = new();
    public readonly MarkingModuleServer Marking = new();
    public readonly FakeMachine Machine = new();
    public readonly AppConfig Config;
    /// <summary>
    /// Ask and ProgressRecorder lock their list before adding, so entries from other threads are
    /// not lost.
    /// </summary>
    public readonly List<string> Questions = [];
    public readonly List<ProgressEvent> Progress = [];
    /// <summary>
    /// Ask consumes these front first; once the queue is empty every question gets its fallback.
    /// </summary>
    public readonly Queue<string> Answers = new();

    public Desk()
    {
        Hub.Start();
        Kkt.Start();
        Marking.Start();
        // The service groups name exactly the five services set Running below, so every configured
        // service exists on the machine. Software patterns let installed programs be matched by
        // name.
        Config = new AppConfig
        {
            Hub = { BaseUrl = Hub.BaseUri.ToString() },
            Kkt = { DriverUrl = Kkt.BaseUri.ToString() },
            Marking = { EsmStatusUrl = Marking.EsmStatusUrl, LmChzStatusUrl = Marking.LmChzStatusUrl },
            Services = { Groups = { ["esm"] = ["esm-cm", "orchestrator", "lm-controller"], ["lmchz"] = ["regime", "yenisei"] } },
            CashApp = { Key = "moysklad", ProcessNames = ["moysklad"] },
            Software =
            {
                ["esm"] = new SoftwareSettings { Title = "ЕСМ", NamePattern = "^ЕСМ" },
                ["lmchz"] = new SoftwareSettings { Title = "ЛМ ЧЗ", NamePattern = "ЛМ ЧЗ" },
                ["myassistant"] = new SoftwareSettings { Title = "МойАссистент", NamePattern = "МойАссистент" },
            },
        };
        foreach (var s in new[] { "esm-cm", "orchestrator", "lm-controller", "regime", "yenisei" }) Machine.Services[s] = ServiceState.Running;
        Machine.Install("ЕСМ", "1.6.3.2");
        Machine.Install("ЛМ ЧЗ", "2.1.0");
        Machine.Running.Add("moysklad");
        // The register starts held by the cash app, matching the running moysklad process.
        Kkt.Holder = "moysklad";
        // The cash app holds the register's channel while it runs.
        Machine.Closed += name => { if (Kkt.Holder == name) Kkt.Holder = null; };
        // Launching moysklad takes the channel only when nobody holds it (??=), so an existing
        // holder is kept.
        Machine.Started += name => { if (name == "moysklad") Kkt.Holder ??= name; };
    }

    /// <summary>
    /// Each call builds a new orchestrator with a silent logger, sharing this desk's config and
    /// machine. A null ui means no consent dialogs or banners.
    /// </summary>
    public RecoveryOrchestrator Orchestrator(ICashierUi? ui = null) =>
        new(Config, Serilog.Core.Logger.None, Machine, new ServiceRestartManager(Config, Machine), new KktDetector(Config), ui);

    /// <summary>Runs the request; the cashier answers from <see cref="Answers"/>, then by default.</summary>
    public Task<CommandResult> RunAsync(RecoveryRequest request, bool withCashier = true, ICashierUi? ui = null, CancellationToken ct = default) =>
        Orchestrator(ui).RunAsync(request, new ProgressRecorder(Progress), withCashier ? Ask : null, ct);

    /// <summary>
    /// Answers are queued after any left over from earlier calls, then the scenario runs by id with
    /// the cashier enabled.
    /// </summary>
    public Task<CommandResult> RunAsync(string scenarioId, params string[] answers)
    {
        foreach (var a in answers) Answers.Enqueue(a);
        return RunAsync(new RecoveryRequest { ScenarioId = scenarioId });
    }

    /// <summary>
    /// Choices are ignored, so a queued answer is returned even when it is not one of them.
    /// </summary>
    private Task<string> Ask(string question, string[] choices, string fallback)
    {
        lock (Questions) Questions.Add(question);
        return Task.FromResult(Answers.TryDequeue(out var a) ? a : fallback);
    }

    /// <summary>
    /// Only the three servers hold resources; FakeMachine has nothing to release.
    /// </summary>
    public void Dispose()
    {
        Hub.Dispose();
        Kkt.Dispose();
        Marking.Dispose();
    }

    /// <summary>Progress as it is reported, without a synchronization context in between.</summary>
    private sealed class ProgressRecorder(List<ProgressEvent> list) : IProgress<ProgressEvent>
    {
        public void Report(ProgressEvent value)
        {
            lock (list) list.Add(value);
        }
    }
}

/// <summary>Services, processes and installed programs in memory; Log lists what was done.</summary>
internal sealed class FakeMachine : IMachine
{
    /// <summary>
    /// Lookups ignore case, so "ESM-CM" and "esm-cm" are the same service.
    /// </summary>
    public readonly Dictionary<string, ServiceState> Services = new(StringComparer.OrdinalIgnoreCase);
    public readonly HashSet<string> Running = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names listed here make StartService log the attempt and then throw, leaving the service in
    /// its earlier state.
    /// </summary>
    public readonly HashSet<string> WontStart = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<InstalledProgramDto> Programs = [];
    public readonly List<string> Log = [];
    /// <summary>An installer run: program and arguments → exit code.</summary>
    public Func<string, string, int> Installer = (_, _) => 0;
    /// <summary>
    /// Each event fires after its change. Desk uses Closed and Started to move the register's
    /// holder, and tests use Stopped to cancel during a restart.
    /// </summary>
    public event Action<string>? Closed;
    public event Action<string>? Started;
    public event Action<string>? Stopped;

    /// <summary>
    /// Removes any entry with the same exact name first, so installing again changes the version
    /// instead of adding a second entry.
    /// </summary>
    public void Install(string name, string version)
    {
        Programs.RemoveAll(p => p.Name == name);
        Programs.Add(new InstalledProgramDto { Name = name, Version = version });
    }

    /// <summary>
    /// Services missing from the dictionary report NotFound instead of throwing.
    /// </summary>
    public ServiceStatusDto QueryService(string name) =>
        new() { Name = name, DisplayName = name, State = Services.GetValueOrDefault(name, ServiceState.NotFound) };

    /// <summary>
    /// The timeout is ignored; stopping always succeeds.
    /// </summary>
    public void StopService(string name, TimeSpan timeout)
    {
        Log.Add("stop " + name);
        Services[name] = ServiceState.Stopped;
        Stopped?.Invoke(name);
    }

    public void StartService(string name, TimeSpan timeout)
    {
        Log.Add("start " + name);
        if (WontStart.Contains(name)) throw new InvalidOperationException("служба не отвечает");
        Services[name] = ServiceState.Running;
    }

    /// <summary>
    /// Running.Remove acts as the filter, so only names that were running are closed, logged and
    /// returned, each once. The kill flag only changes the logged word. The made-up paths end in
    /// the process name, so StartProgram relaunches the same name.
    /// </summary>
    public IReadOnlyList<string> CloseProcesses(IEnumerable<string> processNames, bool kill, TimeSpan timeout)
    {
        var paths = new List<string>();
        foreach (var name in processNames.Where(Running.Remove))
        {
            Log.Add((kill ? "kill " : "close ") + name);
            paths.Add($"/opt/{name}/{name}.exe");
            Closed?.Invoke(name);
        }
        return paths;
    }

    /// <summary>
    /// The process name comes from the file name, so a path from CloseProcesses relaunches exactly
    /// that name and fires Started for it.
    /// </summary>
    public bool StartProgram(string exePath, string arguments, string? workDir)
    {
        var name = Path.GetFileNameWithoutExtension(exePath);
        Log.Add("launch " + name);
        Running.Add(name);
        Started?.Invoke(name);
        return true;
    }

    /// <summary>
    /// Nothing runs: the command line is logged and the exit code comes from Installer, which
    /// returns 0 unless a test replaces it.
    /// </summary>
    public Task<int> RunAsync(string exePath, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        Log.Add($"run {exePath} {arguments}");
        return Task.FromResult(Installer(exePath, arguments));
    }

    /// <summary>
    /// Returns a copy, so a caller's list does not change with later Install calls.
    /// </summary>
    public IReadOnlyList<InstalledProgramDto> InstalledPrograms() => Programs.ToList();
}
