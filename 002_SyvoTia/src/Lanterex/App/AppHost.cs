using System.Windows;
using System.Windows.Threading;
using Lanterex.Contracts;
using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Config;
using Lanterex.Core.Kkt;
using Lanterex.Core.Logging;
using Lanterex.Core.Orchestration;
using Lanterex.Core.Scenarios;
using Lanterex.Core.Security;
using Lanterex.Core.Services;
using Serilog;

namespace Lanterex.App;

/// <summary>
/// Работающий агент: значок в трее (подробности, выход), кнопка починки сверху по центру экрана,
/// сеанс починки в окне прогресса, окна кассира, ключ кассы и надпись на обоях. Один на процесс;
/// App создаёт его после всех проверок запуска и освобождает при выходе.
/// </summary>
public sealed class AppHost : IDisposable
{
    private readonly AppConfig _config;
    private readonly ConfigManager _configManager;
    private readonly ILogger _log;
    private readonly string _logPath;
    private readonly Dispatcher _ui;
    private readonly CancellationTokenSource _cts = new();
    private readonly ServiceRestartManager _services;
    private readonly KktDetector _kkt;
    private readonly CashierWindows _cashier;
    private readonly RecoveryOrchestrator _orchestrator;
    private readonly AgentEnrollment _enrollment;
    private readonly IReadOnlyList<ScenarioDoc> _buttonScenarios;

    private System.Windows.Forms.NotifyIcon? _tray;
    private DetailsWindow? _details;
    /// <summary>The dialog of the running repair session; null — no session runs.</summary>
    private RecoveryDialog? _session;
    private volatile string _runStatus = "работает";
    private WallpaperInfoService? _wallpaper;
    private Timer? _wallpaperWatch;
    private readonly object _wallpaperGate = new();
    /// <summary>The wallpaper data last drawn; a change redraws it.</summary>
    private (int, string, string, string) _wallpaperShown;
    private bool _disposed;

    public AppHost(AppConfig config, ConfigManager configManager, ILogger logger, string baseDir)
    {
        _config = config;
        _configManager = configManager;
        _log = logger;
        _logPath = AppLogger.LogPath(baseDir);
        _ui = Dispatcher.CurrentDispatcher;
        var machine = new WindowsMachine();
        _services = new ServiceRestartManager(config, machine);
        _kkt = new KktDetector(config);
        _cashier = new CashierWindows(_ui);
        _orchestrator = new RecoveryOrchestrator(config, logger, machine, _services, _kkt, _cashier);
        _enrollment = new AgentEnrollment(config, logger, InstallCodeSource.Read());
        _buttonScenarios = BuiltinScenarios.ResolveButtonScenarios(config.App.ButtonScenarios);
    }

    public void Start()
    {
        _log.Information("Настройки: {Path}; сценарии кнопки: {Scenarios}", _configManager.Path,
            string.Join(", ", _buttonScenarios.Select(s => s.Id)));
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Подробности…", null, (_, _) => ShowDetails());
        menu.Items.Add("Выход", null, (_, _) => Application.Current.Shutdown());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = "Lanterex — кнопка починки",
            ContextMenuStrip = menu,
            Visible = true,
        };

        new RepairButtonWindow(OnRepairButton).Show();

        _ = StartWallpaperAsync();
    }

    private void ShowDetails()
    {
        if (_details is not null)
        {
            if (_details.WindowState == WindowState.Minimized) _details.WindowState = WindowState.Normal;
            _details.Activate();
            return;
        }
        _details = new DetailsWindow(_config, _services, _kkt, _orchestrator, _logPath, _enrollment.View, _enrollment.Submit);
        _details.Closed += (_, _) => _details = null;
        _details.Show();
    }

    private async void OnRepairButton()
    {
        // One session at a time: the button brings the running one back.
        if (_session is not null)
        {
            _session.RestoreFromPlashka();
            return;
        }
        var id = new ScenarioPickerWindow(_buttonScenarios, _enrollment.ShortId).PickScenario();
        var doc = _buttonScenarios.FirstOrDefault(s => s.Id == id);
        if (doc is null || _disposed) return;

        var request = new RecoveryRequest
        {
            CommandId = Guid.NewGuid().ToString("N"),
            Type = CommandType.RunScenario,
            Origin = CommandOrigin.LocalOperator,
            ScenarioId = doc.Id,
        };
        var dialog = new RecoveryDialog();
        _session = dialog;
        var title = string.IsNullOrWhiteSpace(doc.CashierTitle) ? doc.Name : doc.CashierTitle;
        SetRunStatus($"идёт починка «{title}»");
        dialog.SetScenarioMode(doc.CashierTitle ?? "");
        // The engine runs a scenario once (no automatic retries): the badge stays hidden.
        dialog.SetAttempt(request.Attempt, 1);
        dialog.SetPlan(ScenarioEngine.PlanTitles(doc));
        dialog.Show();

        CommandResult result;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(dialog.CancellationToken, _cts.Token);
        try
        {
            result = await _orchestrator.RunAsync(request, new Progress<ProgressEvent>(dialog.AppendProgress),
                dialog.AskCashierAsync, stop.Token);
        }
        catch (Exception ex)
        {
            // The dialog closes only with a result: a run that breaks still gets one.
            _log.Error(ex, "Сеанс починки {Scenario} оборвался", doc.Id);
            result = new CommandResult { CommandId = request.CommandId, Outcome = OperationOutcome.Failed, Summary = "Починка прервалась: " + ex.Message };
        }
        finally
        {
            _session = null;
        }
        dialog.ShowResult(result.Outcome, ResultReporter.ToHumanText(result, _logPath));
        SetRunStatus($"последняя починка «{title}»: {ResultReporter.Word(result.Outcome)}");
    }

    private void SetRunStatus(string status)
    {
        _runStatus = status;
        WallpaperDataChanged();
    }

    // --- надпись на обоях ---------------------------------------------------------

    private async Task StartWallpaperAsync()
    {
        try
        {
            // A crashed agent may have left its text on the wallpaper.
            await WallpaperInfoService.CleanupStaleAsync(_log);
            if (!_config.App.WallpaperInfo || _disposed) return;
            _wallpaperShown = WallpaperInfo();
            _wallpaper = new WallpaperInfoService(WallpaperInfo, _log);
            _wallpaper.Start(_cts.Token);
            // The key's state changes in the background (the hub's answer): checked every few seconds.
            _wallpaperWatch = new Timer(_ => WallpaperDataChanged(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Обои-инфо: не запустилось");
        }
    }

    /// <summary>Номер кассы, состояние агента, связь с сервером, версия — текст надписи на обоях.</summary>
    private (int deskNumber, string agentStatus, string hubLinkStatus, string version) WallpaperInfo()
    {
        var view = _enrollment.View();
        return (view.ShortId, _runStatus, AgentEnrollmentText.LinkStatus(view), StatusProvider.Version);
    }

    private void WallpaperDataChanged()
    {
        if (_wallpaper is not { } wallpaper || _disposed) return;
        var info = WallpaperInfo();
        lock (_wallpaperGate)
        {
            if (info == _wallpaperShown) return;
            _wallpaperShown = info;
        }
        // Off the window thread: a redraw reads the system and renders a bitmap.
        _ = Task.Run(wallpaper.RefreshAsync);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        _wallpaperWatch?.Dispose();
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        if (_wallpaper is not null)
        {
            try
            {
                // DisableAsync never returns to this thread, so waiting here does not block it.
                _wallpaper.DisableAsync().Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Обои-инфо: обои не восстановлены");
            }
            _wallpaper.Dispose();
        }
        _enrollment.Dispose();
        _log.Information("Агент остановлен.");
    }

    /// <summary>Закрыть окно, которое могло уже закрыться (при выходе WPF закрывает окна сам).</summary>
    internal static void CloseQuietly(Window? window)
    {
        try { window?.Close(); } catch (InvalidOperationException) { /* уже закрыто */ }
    }
}
