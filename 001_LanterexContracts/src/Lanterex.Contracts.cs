/*
 * Declares the shared enums for command origin, command type, device presence, operation outcome
 * and service state, which other code reads and compares by member.
 */
namespace Lanterex.Contracts;

public enum CommandOrigin
{
    LocalOperator = 0,
    RemoteStaff = 1,
    Scheduled = 2,
    PassiveDetection = 3
}

public enum CommandType
{
    FullRecovery = 0,
    RestartServices = 1,
    RestartKkt = 2,
    DryRunCheck = 3,
    RefreshStatus = 4,
    GetLogs = 5,
    Update = 6,
    SetMode = 7,
    ListServices = 8,
    ManageService = 9,
    EspDiagnose = 10,
    EspApplyLmChz = 11,
    RebootPc = 12,
    CollectInventory = 13,
    ConfirmKktAbsent = 14,
    SetKktPresent = 15,
    RunBundle = 16,
    RemoteAccessInfo = 17,
    /// <summary>
    /// From EspRegister on, members have no explicit value, so each is one more than the one
    /// before: EspRegister is 18, RunShell 19, and so on. Inserting a member here shifts the number
    /// of every later member.
    /// </summary>
    EspRegister,
    RunShell,
    EspCheckCode,
    InstallLmChzV2,
    InstallMsi,
    DownloadFile,
    InstallEsm,
    OpenFirewall,
    InstallExe,
    RestoreEsmFromDefender,
    RestartAgent,
    SetButtonMode,
    SetWallpaperInfo,
    RunHousekeeping,
    RunScenario,
    UpdateService,
    ListProcesses,
    ProbeLmCreds,
    OpenFolder,
    KktSetupChannel,
    KktPiotReady,
    KktShift,
    KktWriteOfd,
    KktSwitchNcm,
    KktSyncClock,
    KktFixUsbNet,
    KktResetEcr,
    KktResetModeFull,
    UninstallProgram,
    ApplySetting,
    CleanAgentLog,
    KktPaperWidth,
    FirewallToggle,
}

public enum KktPresence
{
    Unknown = 0,
    Working = 1,
    Unreachable = 2,
    AbsentConfirmed = 3
}

/// <summary>
/// Each outcome has an explicit number, so reordering members does not change the stored values.
/// </summary>
public enum OperationOutcome
{
    Success = 0,
    Partial = 1,
    Failed = 2,
    Skipped = 3,
    NeedsData = 4,
    Blocked = 5,
    NeedsConfirmation = 6,
    RetryRequested = 7
}

public enum ServiceState
{
    Unknown = 0,
    NotFound = 1,
    Stopped = 2,
    StartPending = 3,
    StopPending = 4,
    Running = 5
}
