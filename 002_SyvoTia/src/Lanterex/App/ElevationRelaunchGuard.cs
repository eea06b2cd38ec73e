using System.IO;

namespace Lanterex.App;

/// <summary>
/// Защита от циклического перезапуска с подъёмом прав.
/// Маркер в общей папке (ProgramData) хранит время последней попытки запроса прав;
/// в течение пяти минут после неё попытка считается недавней.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ElevationRelaunchGuard
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanterex", ".elev-relaunch");

    public static bool AttemptedRecently()
    {
        try
        {
            var path = MarkerPath;
            // The age is taken from the file's write time, not its text. Any error counts as no
            // recent attempt.
            return File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < Window;
        }
        catch
        {
            return false;
        }
    }

    public static void MarkAttempt()
    {
        try
        {
            var path = MarkerPath;
            var dir = Path.GetDirectoryName(path);
            if (dir is not null)
            {
                Directory.CreateDirectory(dir);
            }
            // Failure to write the marker is ignored, so the guard then will not block the next
            // relaunch.
            File.WriteAllText(path, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }
}
