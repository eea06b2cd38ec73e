namespace Lanterex.Core.Orchestration;

/// <summary>
/// Уборка при старте агента: временные файлы (*.tmp), которые остались в рабочей папке
/// ProgramData\Lanterex после сбоя записи (обои-инфо пишут через «.tmp + перенос»).
/// </summary>
public static class StartupHygiene
{
    /// <summary>
    /// A running agent of another session may be writing a temp file right now, so only temp files
    /// older than this are removed.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(1);

    /// <summary>Никогда не бросает.</summary>
    public static void Run()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanterex");
        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (var file in Directory.EnumerateFiles(dir, "*.tmp"))
            {
                try
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > StaleAfter)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Занят или нет прав — попробуем при следующем старте.
                }
            }
        }
        catch
        {
        }
    }
}
