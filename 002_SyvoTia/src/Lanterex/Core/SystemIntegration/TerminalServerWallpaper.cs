using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Lanterex.Core.SystemIntegration;

/// <summary>
/// Обои на терминальном сервере. Задача ТС рисует надпись на обоях каждой сессии в папку
/// <see cref="RenderedDir"/>, а исходные обои пользователя, которые она заменила, запоминает в
/// HKCU\Software\Lanterex, значение <see cref="OriginalValue"/>.
/// </summary>
public static class TerminalServerWallpaper
{
    public const string OriginalValue = "OriginalWallpaper";
    private const string UserKey = @"Software\Lanterex";

    /// <summary>Папка обоев сессий, нарисованных задачей ТС.</summary>
    public static string RenderedDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanterex", "ts-wallpaper");

    /// <summary>true — файл нарисован задачей ТС (лежит в <see cref="RenderedDir"/>), то есть уже с надписью.</summary>
    public static bool IsSessionRenderedWallpaper(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        try
        {
            var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RenderedDir)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// true — владелец файла SYSTEM, администраторы или пользователь этого агента: файл положил не
    /// другой пользователь сервера. Владельца не прочесть — false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool OwnedByTrusted(string path)
    {
        try
        {
            var owner = new FileInfo(path).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is null)
            {
                return false;
            }
            using var me = WindowsIdentity.GetCurrent();
            return owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || owner == me.User;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Исходные обои, запомненные задачей ТС, — и забывает их (значение удаляется); null — нет.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? TakeRememberedOriginal()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UserKey, writable: true);
            if (key?.GetValue(OriginalValue) is not string path)
            {
                return null;
            }
            key.DeleteValue(OriginalValue, throwOnMissingValue: false);
            return path.Trim().Length > 0 ? path.Trim() : null;
        }
        catch
        {
            return null;
        }
    }
}
