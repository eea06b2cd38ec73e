using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Lanterex.Core.Elevation;

/// <summary>Права администратора: проверка и перезапуск с запросом UAC.</summary>
[SupportedOSPlatform("windows")]
public static class AdminRightsManager
{
    /// <summary>true — процесс работает с правами администратора (токен повышен).</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Запускает эту же программу с теми же ключами через UAC («runas»). true — повышенная копия
    /// запущена; false — пользователь отказал в окне UAC или запуск не удался.
    /// </summary>
    public static bool RestartElevated()
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return false;
        }
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            psi.ArgumentList.Add(arg);
        }
        try
        {
            using var started = Process.Start(psi);
            return started is not null;
        }
        catch (Win32Exception)
        {
            // ERROR_CANCELLED: «Нет» в окне UAC.
            return false;
        }
    }
}
