using Lanterex.Core.Config;
using Serilog;

namespace Lanterex.Core.Logging;

/// <summary>
/// Лог агента: файл на каждый день в папке logs рядом с программой, уровень — из секции Logging.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Путь к файлу лога; Serilog вставляет дату перед расширением (lanterex-20250131.log).
    /// Папка этого пути — папка логов.
    /// </summary>
    public static string LogPath(string baseDir) => Path.Combine(baseDir, "logs", "lanterex-.log");

    /// <exception cref="ArgumentException">Неизвестный уровень в <paramref name="logging"/>.</exception>
    public static ILogger Create(LoggingSettings logging, string baseDir)
    {
        if (!ConfigManager.TryParseLevel(logging.Level, out var level))
        {
            throw new ArgumentException($"Неизвестный уровень лога «{logging.Level}».", nameof(logging));
        }
        return new LoggerConfiguration()
            .MinimumLevel.Is(level)
            // shared: agents of several terminal-server sessions write the same daily file.
            .WriteTo.File(LogPath(baseDir),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}
