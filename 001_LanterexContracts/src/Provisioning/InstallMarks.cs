/*
 * Fixed Russian status strings, each starting with a symbol, for install runs that were stopped,
 * already running, unprovable or of unknown outcome.
 */
namespace Lanterex.Contracts.Provisioning;

public static class InstallMarks
{
    public const string KilledByTimeout = "⛔ установка остановлена по времени";
    public const string AlreadyRunning = "⏳ уже выполняется на этой машине";
    public const string NoProofByDesign = "⊘ подтверждать нечем по устройству программы";
    public const string OutcomeUnknown = "⛔ исход установки неизвестен";
}
