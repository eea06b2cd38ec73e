namespace Lanterex.Core.Logging;

/// <summary>
/// Отметки хода запуска до того, как появился лог Serilog: если агент упал на старте, последняя
/// отметка показывает, где. Файл — %LOCALAPPDATA%\Lanterex\startup.log.
/// </summary>
public static class StartupCrashLog
{
    private const long MaxBytes = 256 * 1024;
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanterex", "startup.log");

    /// <summary>Дописывает строку «время [pid] текст». Никогда не бросает.</summary>
    public static void Mark(string text)
    {
        try
        {
            lock (Gate)
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The file starts over once it outgrows MaxBytes, so it never needs a cleaner.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    File.Delete(path);
                }
                File.AppendAllText(path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Отметка не обязательна: запуск не должен падать из-за неё.
        }
    }
}
