namespace Lanterex.Core.SystemIntegration;

/// <summary>Можно ли агенту работать в этой сессии.</summary>
public static class TerminalServerAgentPolicy
{
    /// <summary>
    /// На терминальном сервере с несколькими сессиями агент без прав администратора не запускается;
    /// на однопользовательской Windows правило не применяется.
    /// </summary>
    public static bool AgentMayRun(bool isMultiUserTs, bool isElevated) => !isMultiUserTs || isElevated;
}
