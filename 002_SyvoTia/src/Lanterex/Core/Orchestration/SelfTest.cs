using Lanterex.Contracts.Scenarios;
using Lanterex.Core.Config;
using Lanterex.Core.Logging;

namespace Lanterex.Core.Orchestration;

/// <summary>
/// Самопроверка программы: <c>Lanterex.exe --selftest</c> (или /selftest, --self-test). Проверяет,
/// что программа запускается, читает свои настройки, может писать лог и что встроенные сценарии
/// корректны; пишет отчёт в stdout и завершает процесс: код 0 — всё в порядке, 1 — есть ошибки.
/// Окна не открываются, агент не запускается.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// The first element is the program path, as in Environment.GetCommandLineArgs, and is skipped.
    /// Keys follow App's --debug keys: any number of leading '-' or '/', case ignored.
    /// </summary>
    public static bool IsRequested(string[] args) =>
        args.Skip(1).Any(a => a is { Length: > 0 } &&
                              (a[0] == '-' || a[0] == '/') &&
                              a.TrimStart('-', '/').ToLowerInvariant() is "selftest" or "self-test");

    /// <summary>Проверка и выход из процесса с её кодом; не возвращается.</summary>
    public static void RunAndExit()
    {
        var code = Run(AppContext.BaseDirectory, Console.Out);
        StartupCrashLog.Mark("SelfTest: " + (code == 0 ? "пройдена" : "ОШИБКИ"));
        Console.Out.Flush();
        Environment.Exit(code);
    }

    /// <summary>Проверки программы из папки <paramref name="baseDir"/>; 0 — все прошли, 1 — нет.</summary>
    public static int Run(string baseDir, TextWriter output)
    {
        var checks = new (string Name, Func<string?> Problem)[]
        {
            ("Версия", () => string.IsNullOrWhiteSpace(StatusProvider.Version) ? "версия не определена" : null),
            ("Настройки", () =>
            {
                new ConfigManager(Path.Combine(baseDir, "config", "appsettings.json")).Load();
                return null;
            }),
            ("Папка логов", () =>
            {
                var probe = Path.Combine(Path.GetDirectoryName(AppLogger.LogPath(baseDir))!, $"selftest-{Guid.NewGuid():N}.tmp");
                Directory.CreateDirectory(Path.GetDirectoryName(probe)!);
                File.WriteAllText(probe, "selftest");
                File.Delete(probe);
                return null;
            }),
            ("Встроенные сценарии", () =>
            {
                var errors = BuiltinScenarios.All.SelectMany(d => ScenarioValidator.Validate(d).Select(e => d.Id + ": " + e)).ToList();
                return errors.Count == 0 ? null : string.Join("; ", errors);
            }),
        };

        output.WriteLine($"Lanterex {StatusProvider.Version}: самопроверка");
        var failed = 0;
        foreach (var (name, check) in checks)
        {
            string? problem;
            try { problem = check(); }
            catch (Exception ex) { problem = ex.Message; }
            if (problem is null)
            {
                output.WriteLine($"OK      {name}");
            }
            else
            {
                failed++;
                output.WriteLine($"ОШИБКА  {name}: {problem}");
            }
        }
        output.WriteLine(failed == 0 ? "Самопроверка пройдена." : $"Самопроверка: ошибок {failed}.");
        return failed == 0 ? 0 : 1;
    }
}
