/*
 * Windows side of IMachine: services through ServiceController, processes limited to this session,
 * programs started with or without a wait, and installed programs read from the registry uninstall
 * keys. Each method opens its own controller, process or key and disposes it, so nothing is kept
 * between calls. Stop and start wait for the target status and let errors reach the caller, while
 * QueryService and CloseProcesses turn missing services and vanished processes into results.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Lanterex.Contracts;
using Microsoft.Win32;

namespace Lanterex.Core.Services;

/// <summary>Службы Windows (ServiceController), процессы и список установленных программ из реестра.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMachine : IMachine
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public ServiceStatusDto QueryService(string name)
    {
        // DisplayName starts as the service name, so a missing service still has a readable name.
        var dto = new ServiceStatusDto { Name = name, DisplayName = name, Important = true };
        try
        {
            using var sc = new ServiceController(name);
            dto.DisplayName = sc.DisplayName;
            // ContinuePending counts as starting and PausePending as stopping; Paused and any
            // other status become Unknown.
            dto.State = sc.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceState.StartPending,
                ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ServiceState.StopPending,
                _ => ServiceState.Unknown,
            };
            dto.StopNotAccepted = dto.State == ServiceState.Running && !sc.CanStop;
        }
        catch (InvalidOperationException)
        {
            // ServiceController reads lazily: a missing service throws on the first property.
            dto.State = ServiceState.NotFound;
        }
        return dto;
    }

    public void StopService(string name, TimeSpan timeout)
    {
        using var sc = new ServiceController(name);
        // A service already stopped or stopping is only waited for, not sent Stop again;
        // WaitForStatus throws System.ServiceProcess.TimeoutException when the timeout passes
        // first.
        if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
        {
            sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return;
        }
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    public void StartService(string name, TimeSpan timeout)
    {
        using var sc = new ServiceController(name);
        // Start is skipped for a running or starting service, so a second call does not fail on
        // Start.
        if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
        {
            sc.Start();
        }
        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    /// <summary>
    /// Processes of this session only: on a terminal server each session has its own cash app and
    /// its own agent.
    /// </summary>
    private static List<Process> OwnSession(string processName)
    {
        var session = Process.GetCurrentProcess().SessionId;
        var list = new List<Process>();
        foreach (var p in Process.GetProcessesByName(processName))
        {
            // Processes of other sessions are disposed here; the kept ones are disposed by the
            // caller.
            if (p.SessionId == session) list.Add(p);
            else p.Dispose();
        }
        return list;
    }

    public IReadOnlyList<string> CloseProcesses(IEnumerable<string> processNames, bool kill, TimeSpan timeout)
    {
        var paths = new List<string>();
        foreach (var name in processNames)
        {
            foreach (var p in OwnSession(name))
            {
                using (p)
                {
                    string? path = null;
                    // The path is read before closing, as the module of an exited process can no
                    // longer be read.
                    try { path = p.MainModule?.FileName; }
                    catch (System.ComponentModel.Win32Exception) { /* путь не читается — процесс всё равно закрываем */ }
                    try
                    {
                        // A polite close first: the cash app saves its state on WM_CLOSE.
                        if (kill || !p.CloseMainWindow() || !p.WaitForExit(timeout))
                        {
                            // Reached when kill is asked, when there is no main window to close,
                            // or when the process outlives the timeout after the close request;
                            // children are killed too.
                            p.Kill(entireProcessTree: true);
                            p.WaitForExit(timeout);
                        }
                        // Recorded once per path ignoring case, so two instances of one program
                        // give one path.
                        if (path is not null && !paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        // Уже завершился или чужой сеанс без прав — следующий.
                    }
                }
            }
        }
        return paths;
    }

    public bool StartProgram(string exePath, string arguments, string? workDir)
    {
        try
        {
            // With shell execute Process.Start may return null when no new process starts,
            // reported as false; the working folder defaults to the program's own.
            using var p = Process.Start(new ProcessStartInfo(exePath, arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = string.IsNullOrEmpty(workDir) ? Path.GetDirectoryName(exePath) ?? "" : workDir,
            });
            return p is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    public async Task<int> RunAsync(string exePath, string arguments, TimeSpan timeout, CancellationToken ct)
    {
        using var p = Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException($"не запустился {exePath}");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One token fires on the caller's cancel or after timeout, whichever comes first.
        limit.CancelAfter(timeout);
        try
        {
            await p.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            // The tree is killed either way, ignoring an already exited process; then a caller's
            // cancel rethrows as cancellation and otherwise the timeout becomes TimeoutException,
            // e.g. a 10-minute limit reads "не завершился за 10 мин".
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            throw new System.TimeoutException($"{Path.GetFileName(exePath)} не завершился за {timeout.TotalMinutes:0} мин");
        }
        return p.ExitCode;
    }

    public IReadOnlyList<InstalledProgramDto> InstalledPrograms()
    {
        var list = new List<InstalledProgramDto>();
        // HKLM 64-bit view, then its 32-bit view, then the current user's key; a missing key is
        // skipped.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) continue;
            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(sub);
                if (key?.GetValue("DisplayName") is not string name || name.Trim().Length == 0) continue;
                var version = key.GetValue("DisplayVersion") as string;
                // The 32-bit view of a 32-bit system repeats the 64-bit one.
                if (list.Any(x => x.Name == name && x.Version == version)) continue;
                // Entries with the same name and version are kept once; different versions of one
                // name all stay.
                list.Add(new InstalledProgramDto
                {
                    Name = name.Trim(),
                    Version = version,
                    Publisher = key.GetValue("Publisher") as string,
                });
            }
        }
        return list;
    }
}
