/*
 * Runs the startup sequence of a WPF tray agent, where every path ends in either a shutdown or a
 * started AppHost. A launch may run a self-test, or install the agent and hand over to the
 * installed copy. It may also stop on a terminal-server policy or a second-instance check, or
 * relaunch itself elevated through a scheduled task. The surviving copy loads its JSON config,
 * builds the Serilog logger, hooks the WPF and WinForms unhandled-exception events and starts
 * AppHost. OnExit disposes the host, flushes the log and releases the single-instance mutex.
 */
using System.IO;
using System.Windows;
using Lanterex.Core.Config;
using Lanterex.Core.Logging;
using Lanterex.Core.Orchestration;
using Serilog;

namespace Lanterex.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Named without a "Global\" prefix, so on Windows the name is scoped to the logon session and
    /// only blocks a second copy in the same session.
    /// </summary>
    private static System.Threading.Mutex? _singleInstance;
    /// <summary>
    /// Stays null on every early-shutdown path, which is why OnExit disposes it with ?.
    /// </summary>
    private AppHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupCrashLog.Mark("App.OnStartup: вход (WPF стартовал)");

        // The self-test branch runs before any install, policy or mutex step, so it does not race
        // a running agent for the mutex.
        if (SelfTest.IsRequested(Environment.GetCommandLineArgs()))
        {
            SelfTest.RunAndExit();
            return;
        }

        // --- Установка -----------------------------------------------------------
        // Запуск из любого места + не установлено → ставим и тут же запускаем
        // установленную копию.
        if (!SelfInstaller.IsInstalled())
        {
            // Более свежий Lanterex уже стоит — НЕ откатываем его старым файлом.
            if (SelfInstaller.WouldDowngradeInstalled())
            {
                MessageBox.Show(
                    "На этой кассе уже установлена более новая версия «Кнопки».\n" +
                    "Запуск старого файла отменён — работает установленная версия." +
                    Lanterex.Core.Security.InstallCodeSource.NotCarriedNote(Environment.ProcessPath),
                    "Lanterex", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // Installing needs elevation, so this copy always exits here; when RestartElevated
            // succeeds, the elevated copy repeats these checks and installs.
            if (!Lanterex.Core.Elevation.AdminRightsManager.IsElevated())
            {
                if (!Lanterex.Core.Elevation.AdminRightsManager.RestartElevated())
                    MessageBox.Show("Для установки нужны права администратора.",
                        "Lanterex", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // A null result means success; otherwise it is error text. This process exits either
            // way and leaves the installed copy running.
            var err = SelfInstaller.InstallAndLaunch();
            if (err is not null)
                MessageBox.Show("Не удалось установить:\n" + err,
                    "Lanterex — установка", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(
                    "Lanterex установлена и запущена.\n" +
                    "Кнопка появится сверху по центру экрана.",
                    "Lanterex", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Терминальный сервер с несколькими сессиями: агент без прав
        // администратора не запускается. На однопользовательской Windows
        // правило не применяется.
        if (!Lanterex.Core.SystemIntegration.TerminalServerAgentPolicy.AgentMayRun(
                Lanterex.Core.SystemIntegration.UserSessionInventory.IsMultiUserTerminalServer,
                Lanterex.Core.Elevation.AdminRightsManager.IsElevated()))
        {
            StartupCrashLog.Mark("App.OnStartup: терминальный сервер, агент без прав администратора — не запускаюсь");
            Shutdown();
            return;
        }

        // --- С этого места — работающий агент (установленная копия) -------------
        StartupHygiene.Run();
        // The mutex is taken only after every install and policy exit above, so those paths never
        // hold it. When createdNew is false, this copy does not own it.
        _singleInstance = new System.Threading.Mutex(true, "Lanterex.Agent.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("Кнопка починки уже запущена.", "Lanterex", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        var baseDir = AppContext.BaseDirectory;
        var configPath = Path.Combine(baseDir, "config", "appsettings.json");
        var configManager = new ConfigManager(configPath);
        AppConfig config;
        // Load failures exit before a logger exists, so the dialog with the path is the only
        // trace.
        try
        {
            config = configManager.Load();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка чтения конфигурации:\n" + ex.Message + "\n\nФайл: " + configPath,
                "Lanterex — ошибка конфигурации", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // DEBUG-режим лога включается ключом запуска (`Lanterex.exe --debug` или
        // `-d`) — без правки appsettings.json. Ключ переопределяет Logging.Level
        // на время запуска.
        var debugKeyPresent = Environment.GetCommandLineArgs()
            .Any(a => a is { Length: > 0 } &&
                      (a[0] == '-' || a[0] == '/') &&
                      (a.TrimStart('-', '/').ToLowerInvariant() is "debug" or "verbose" or "d" or "v"));
        // Example: "--Debug" and "/v" trim to "debug" and "v" and match, while "-dv" and a bare
        // "debug" without a prefix do not.
        if (debugKeyPresent) config.Logging.Level = "Debug";

        // Built after the debug override so the raised level takes effect. It is also published as
        // the static Log.Logger.
        var logger = AppLogger.Create(config.Logging, baseDir);
        Log.Logger = logger;
        logger.Information("Агент запускается. Версия {Version}{Dbg}",
            StatusProvider.Version,
            debugKeyPresent ? " (DEBUG-лог включён ключом --debug)" : "");

        // Без прав администратора перезапуск служб недоступен.
        if (!Lanterex.Core.Elevation.AdminRightsManager.IsElevated())
        {
            // Перезапуск БЕЗ UAC через задачу Планировщика — только если она
            // создана для этой версии.
            var taskMatchesThisVersion = false;
            // Any exception leaves the flag false, so the policy sees no usable task and the code
            // takes the limited-mode warning branch.
            try { taskMatchesThisVersion = Lanterex.Core.SystemIntegration.ElevatedAutostart
                .IsInstalledForConsoleUser(SelfInstaller.InstalledExe); }
            catch { /* COM-сбой проверки → веди себя как раньше */ }

            // Only RelaunchViaElevatedTask triggers a relaunch; every other action keeps running
            // unelevated.
            var elevationAction = Lanterex.Core.Elevation.StartupElevationPolicy.Decide(
                currentIsElevated: false,
                elevatedAutostartCreated: taskMatchesThisVersion,
                alreadyAttemptedRecently: ElevationRelaunchGuard.AttemptedRecently());
            if (elevationAction == Lanterex.Core.Elevation.StartupElevationAction.RelaunchViaElevatedTask)
            {
                // The attempt is recorded before RunNow, so it counts even when the task run
                // fails.
                ElevationRelaunchGuard.MarkAttempt();
                // Мьютексом владеем мы (не-elevated экземпляр) — без выпуска
                // запущенная задачей копия увидит «агент уже запущен».
                try
                {
                    // The mutex is released before the task starts the new copy, because that copy
                    // would otherwise see a running instance and quit.
                    _singleInstance?.ReleaseMutex();
                    _singleInstance?.Dispose();
                    _singleInstance = null;
                }
                catch { /* машина едет вниз */ }
                if (Lanterex.Core.SystemIntegration.ElevatedAutostart.RunNow())
                {
                    logger.Information("Старт без прав, но есть задача Планировщика — перезапуск через неё (elevated, без UAC).");
                    Shutdown();
                    return;
                }
                logger.Warning("Старт без прав: задача есть, но /Run не удался — работаю в ограниченном режиме.");
                // The relaunch did not happen, so this copy takes the single-instance mutex back.
                _singleInstance = new System.Threading.Mutex(true, "Lanterex.Agent.SingleInstance", out createdNew);
                if (!createdNew)
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                logger.Warning("Запущено без прав администратора — перезапуск служб недоступен; служба-watchdog создаст задачу Планировщика, следующий логон будет с правами.");
            }
        }

        // Setting Handled keeps the dispatcher alive after the dialog instead of letting the
        // exception end the process.
        DispatcherUnhandledException += (_, args) =>
        {
            logger.Error(args.Exception, "Необработанное исключение UI");
            MessageBox.Show("Произошла ошибка:\n" + args.Exception.Message,
                "Lanterex", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Исключения WinForms-контекста (трей) WPF не ловит.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);
        // These exceptions are only logged, with no dialog; the mode is set before AppHost starts,
        // since WinForms rejects the change once windows exist.
        System.Windows.Forms.Application.ThreadException += (_, args) =>
        {
            logger.Error(args.Exception, "Необработанное исключение WinForms-контекста (трей)");
        };

        StartupCrashLog.Mark("App.OnStartup: создаю AppHost");
        // StartupCrashLog marks bracket construction and Start, so a crash is pinned to one of the
        // two.
        _host = new AppHost(config, configManager, logger, baseDir);
        StartupCrashLog.Mark("App.OnStartup: AppHost.Start()");
        _host.Start();
        StartupCrashLog.Mark("App.OnStartup: ЗАПУЩЕН (агент работает)");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The host is disposed while the logger is still open, so its shutdown messages are
        // flushed by the next line.
        _host?.Dispose();
        Serilog.Log.CloseAndFlush();
        // After an early exit with createdNew false, this copy does not own the mutex, so
        // ReleaseMutex throws ApplicationException, which is swallowed.
        try { _singleInstance?.ReleaseMutex(); }
        catch (ApplicationException) { /* мьютексом владеет другой экземпляр */ }
        base.OnExit(e);
    }
}
