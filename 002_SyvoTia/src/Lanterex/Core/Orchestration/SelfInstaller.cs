using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Lanterex.Contracts;
using Lanterex.Core.Security;
using Microsoft.Win32;

namespace Lanterex.Core.Orchestration;

/// <summary>
/// Установка агента: копия программы в %ProgramFiles%\Lanterex, настройки, папка логов,
/// автозапуск при входе в Windows, код подключения из имени файла — и запуск установленной копии.
/// Запущенный из любого другого места файл агента — это установщик.
/// </summary>
public static class SelfInstaller
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lanterex");

    /// <summary>Путь установленной программы.</summary>
    public static string InstalledExe => Path.Combine(InstallDir, "Lanterex.exe");

    /// <summary>true — работает установленная копия (этот процесс запущен из <see cref="InstalledExe"/>).</summary>
    public static bool IsInstalled() => PathsEqual(Environment.ProcessPath, InstalledExe);

    /// <summary>true — установлена версия новее этой программы; ставить её поверх нельзя.</summary>
    public static bool WouldDowngradeInstalled()
    {
        if (!File.Exists(InstalledExe))
        {
            return false;
        }
        var installed = FileVersionInfo.GetVersionInfo(InstalledExe).ProductVersion;
        // Compare gives null for a version with no numeric core; such a file is not called newer.
        return VersionText.Compare(installed, StatusProvider.Version) > 0;
    }

    /// <summary>Ставит эту программу и запускает установленную копию; null — успех, иначе текст ошибки.</summary>
    [SupportedOSPlatform("windows")]
    public static string? InstallAndLaunch()
    {
        try
        {
            var source = Environment.ProcessPath ?? throw new InvalidOperationException("не известен путь запущенной программы.");
            // The installed copy holds the single-instance mutex and locks its file: it is stopped
            // first, so the copy can be replaced and the new one does not find "already running".
            StopInstalledCopies();
            Directory.CreateDirectory(InstallDir);
            // A published single file has no entry assembly location and is all there is to copy;
            // a framework-dependent build needs the whole folder beside its apphost.
            if (!string.IsNullOrEmpty(Assembly.GetEntryAssembly()?.Location))
            {
                CopyFolder(AppContext.BaseDirectory, InstallDir);
            }
            File.Copy(source, InstalledExe, overwrite: true);
            EnsureConfig(Path.GetDirectoryName(source)!);
            PrepareLogs();
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                run.SetValue("Lanterex", $"\"{InstalledExe}\"");
            }
            if (InstallCodeSource.FromFileName(source) is { } code)
            {
                InstallCodeSource.Store(InstallDir, code);
            }
            Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true, WorkingDirectory = InstallDir });
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void StopInstalledCopies()
    {
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(InstalledExe)))
        {
            using (p)
            {
                try
                {
                    if (p.Id != Environment.ProcessId && PathsEqual(p.MainModule?.FileName, InstalledExe))
                    {
                        p.Kill();
                        p.WaitForExit(10_000);
                    }
                }
                catch
                {
                    // Процесс уже завершился или недоступен — копирование скажет, если файл занят.
                }
            }
        }
    }

    /// <summary>Settings and logs of an earlier install are kept: config and logs are not copied.</summary>
    private static void CopyFolder(string from, string to)
    {
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, dir);
            if (!IsKeptPart(rel))
            {
                Directory.CreateDirectory(Path.Combine(to, rel));
            }
        }
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file);
            if (!IsKeptPart(rel))
            {
                File.Copy(file, Path.Combine(to, rel), overwrite: true);
            }
        }
    }

    private static bool IsKeptPart(string relativePath)
    {
        var top = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return top.Equals("config", StringComparison.OrdinalIgnoreCase) || top.Equals("logs", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The installed settings stay; a first install takes the settings file beside the started
    /// program, or the default one built into the program when it came as a single file.
    /// </summary>
    private static void EnsureConfig(string sourceDir)
    {
        var target = Path.Combine(InstallDir, "config", "appsettings.json");
        if (File.Exists(target))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var beside = Path.Combine(sourceDir, "config", "appsettings.json");
        if (File.Exists(beside))
        {
            File.Copy(beside, target);
            return;
        }
        using var builtIn = typeof(SelfInstaller).Assembly.GetManifestResourceStream("Lanterex.Core.appsettings.json")
            ?? throw new InvalidOperationException("в программе нет настроек по умолчанию.");
        using var output = File.Create(target);
        builtIn.CopyTo(output);
    }

    /// <summary>Агент без прав администратора тоже пишет лог: пользователям — право изменения папки logs.</summary>
    [SupportedOSPlatform("windows")]
    private static void PrepareLogs()
    {
        var logs = Directory.CreateDirectory(Path.Combine(InstallDir, "logs"));
        var acl = logs.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        logs.SetAccessControl(acl);
    }

    /// <summary>Both paths given and naming the same file, case ignored.</summary>
    internal static bool PathsEqual(string? a, string? b)
    {
        try
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
                && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
