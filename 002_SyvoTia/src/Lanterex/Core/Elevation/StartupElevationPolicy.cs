namespace Lanterex.Core.Elevation;

/// <summary>Что делать агенту на старте с правами администратора.</summary>
public enum StartupElevationAction
{
    /// <summary>Работать в этом процессе как есть.</summary>
    Continue,
    /// <summary>Перезапуститься через задачу Планировщика, которая стартует агента с правами без UAC.</summary>
    RelaunchViaElevatedTask,
}

/// <summary>Решение о перезапуске с правами на старте агента.</summary>
public static class StartupElevationPolicy
{
    /// <summary>
    /// Перезапуск через задачу — только если процесс без прав, задача создана для этой версии и
    /// попытки не было недавно (иначе задача, которая не даёт прав, гоняла бы агента по кругу).
    /// </summary>
    public static StartupElevationAction Decide(bool currentIsElevated, bool elevatedAutostartCreated, bool alreadyAttemptedRecently) =>
        !currentIsElevated && elevatedAutostartCreated && !alreadyAttemptedRecently
            ? StartupElevationAction.RelaunchViaElevatedTask
            : StartupElevationAction.Continue;
}
