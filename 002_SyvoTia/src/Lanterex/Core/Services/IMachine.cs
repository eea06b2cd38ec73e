using Lanterex.Contracts;

namespace Lanterex.Core.Services;

/// <summary>
/// Службы, процессы и установленные программы этого компьютера — всё, чего касаются починки.
/// На кассе это <see cref="WindowsMachine"/>.
/// </summary>
public interface IMachine
{
    /// <summary>Состояние службы; State = NotFound, если её нет.</summary>
    ServiceStatusDto QueryService(string name);

    /// <summary>Останавливает службу и ждёт остановки не дольше <paramref name="timeout"/>.</summary>
    void StopService(string name, TimeSpan timeout);

    /// <summary>Запускает службу и ждёт подъёма не дольше <paramref name="timeout"/>.</summary>
    void StartService(string name, TimeSpan timeout);

    /// <summary>
    /// Закрывает процессы с этими именами (kill — сразу, иначе сначала просьба закрыть окно);
    /// возвращает пути программ закрытых процессов.
    /// </summary>
    IReadOnlyList<string> CloseProcesses(IEnumerable<string> processNames, bool kill, TimeSpan timeout);

    /// <summary>Запускает программу и не ждёт её; false — не запустилась.</summary>
    bool StartProgram(string exePath, string arguments, string? workDir);

    /// <summary>Запускает программу, ждёт её завершения и возвращает код выхода.</summary>
    Task<int> RunAsync(string exePath, string arguments, TimeSpan timeout, CancellationToken ct);

    /// <summary>Установленные программы (имя, версия, издатель).</summary>
    IReadOnlyList<InstalledProgramDto> InstalledPrograms();
}
