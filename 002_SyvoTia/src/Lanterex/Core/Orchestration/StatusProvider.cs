using System.Reflection;

namespace Lanterex.Core.Orchestration;

/// <summary>Сведения об агенте для лога, окон и сервера.</summary>
public static class StatusProvider
{
    /// <summary>
    /// Версия агента: InformationalVersion запущенной программы без хвоста «+коммит», иначе
    /// версия сборки.
    /// </summary>
    public static string Version { get; } = ReadVersion(Assembly.GetEntryAssembly() ?? typeof(StatusProvider).Assembly);

    internal static string ReadVersion(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus > 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
