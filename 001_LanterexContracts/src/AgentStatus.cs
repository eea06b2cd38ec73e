/*
 * Defines the full status report an agent builds about its host: the Kkt, LmChz, Remote and
 * Inventory sections, services, installed programs and session identity, with each nested object
 * in its own DTO. Nullable members let a report leave a value unset, which stays distinct from
 * false, zero or an empty list. Non-nullable strings and lists start empty, so they are never null
 * on a freshly constructed object. The smaller types here describe list items, plus the probe
 * results and registration flags used by KktStatusDto.
 */
using System;
using System.Collections.Generic;

namespace Lanterex.Contracts;

public sealed class AgentStatus
{
    public DateTimeOffset TimestampUtc { get; set; }
    public bool RecoveryInProgress { get; set; }
    public KktStatusDto? Kkt { get; set; }
    public LmChzStatusDto? LmChz { get; set; }
    public RemoteAccessDto? Remote { get; set; }
    public string? OrgName { get; set; }
    public string? Address { get; set; }
    public InventoryDto? Inventory { get; set; }

    // — Идентичность и хост —
    public string AgentId { get; set; } = "";
    /// <summary>Имя ПК в сети.</summary>
    public string MachineName { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public string AgentKind { get; set; } = "";
    /// <summary>
    /// Services starts as an empty list, but InstalledPrograms, WatchedApps and UnmatchedPrograms
    /// start null, so a consumer must null-check those three and can enumerate Services directly.
    /// </summary>
    public List<ServiceStatusDto> Services { get; set; } = new();
    public List<InstalledProgramDto>? InstalledPrograms { get; set; }
    /// <summary>
    /// ServiceInstalled and ServiceRunning are nullable, so null means not reported, which is
    /// separate from a reported false.
    /// </summary>
    public bool? ServiceInstalled { get; set; }
    /// <summary>Версия службы (semver).</summary>
    public string? ServiceVersion { get; set; }
    public bool? ServiceRunning { get; set; }
    public bool? WallpaperInfo { get; set; }
    public DateTimeOffset? HousekeepingLastRunUtc { get; set; }
    public int? HousekeepingRemoved { get; set; }
    public double? HousekeepingFreedMb { get; set; }
    /// <summary>
    /// DiskFreeGb and DiskTotalGb are independent nullable doubles, so a share such as 20 free of
    /// 80 total (25%) can only be computed when both are present.
    /// </summary>
    public double? DiskFreeGb { get; set; }
    public double? DiskTotalGb { get; set; }
    public DateTimeOffset? EsmLicenseUntil { get; set; }
    public DateTimeOffset? ScenarioLastRunUtc { get; set; }
    /// <summary>Какой именно сценарий выполнялся последним.</summary>
    public string? ScenarioLastId { get; set; }
    public string? ScenarioLastOutcome { get; set; }
    public string? ScenarioLastOrigin { get; set; }
    public bool? Elevated { get; set; }
    public int? AgentMemMb { get; set; }
    public int? ServiceMemMb { get; set; }
    public string? Fingerprint { get; set; }
    public List<ProcessInfoDto>? WatchedApps { get; set; }
    /// <summary>
    /// CrptOpen, CrptTotal, CrptTsRegOk and CrptCheckedUtc are each nullable, so any one of them
    /// may be missing even when the others are set.
    /// </summary>
    public int? CrptOpen { get; set; }
    public int? CrptTotal { get; set; }
    public bool? CrptTsRegOk { get; set; }
    public DateTimeOffset? CrptCheckedUtc { get; set; }
    public bool? OfdHostOk { get; set; }
    public bool? IsmHostOk { get; set; }
    public string? KktUsbNetState { get; set; }
    public bool? KktUsbNetKktOk { get; set; }
    public int? SessionId { get; set; }
    public List<UnmatchedProgramDto>? UnmatchedPrograms { get; set; }
    public string? UpdateRefusedReason { get; set; }
    /// <summary>
    /// Mode is the only string member here with a non-empty default. An object built without
    /// setting it reports "tspiot", while every other string starts empty or null.
    /// </summary>
    public string Mode { get; set; } = "tspiot";
    public FirewallStateDto? Firewall { get; set; }
    public string EspHealth { get; set; } = "";
    public string EspSummary { get; set; } = "";
    public string Summary { get; set; } = "";
    public string ButtonMode { get; set; } = "";
    public string SessionInstanceId { get; set; } = "";
    public string SessionUserSidHash { get; set; } = "";
    public string SessionUserName { get; set; } = "";
}

/// <summary>
/// Pairs a program's display name with its publisher. Both start as empty strings, never null.
/// </summary>
public sealed class UnmatchedProgramDto
{
    /// <summary>Отображаемое имя программы в «ПО на месте».</summary>
    public string Name { get; set; } = "";
    /// <summary>Издатель из реестра.</summary>
    public string Publisher { get; set; } = "";
}

    /// <summary>
    /// The first seven members are non-nullable, so RamTotalMb, RamFreeMb and UptimeHours read 0
    /// and CollectedUtc reads default(DateTimeOffset) if never set. All later members are nullable.
    /// </summary>
    public sealed class InventoryDto
{
    public string Os { get; set; } = "";
    public string Cpu { get; set; } = "";
    public List<string> Disks { get; set; } = new();
    public int RamTotalMb { get; set; }
    public int RamFreeMb { get; set; }
    public double UptimeHours { get; set; }
    public DateTimeOffset CollectedUtc { get; set; }
    public string? OsCaption { get; set; }
    public string? OsDisplayVersion { get; set; }
    public string? OsBuild { get; set; }
    public int? OsProductType { get; set; }
    public DateTimeOffset? OsInstallUtc { get; set; }
    public bool? Os64 { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public int? ChassisType { get; set; }
    public string? Domain { get; set; }
    public bool? PartOfDomain { get; set; }
    public string? RegisteredOwner { get; set; }
    public string? RegisteredOrganization { get; set; }
    public string? TimeZone { get; set; }
    public List<string>? LocalIps { get; set; }
    public int? MonitorCount { get; set; }
    public int? TouchPoints { get; set; }
    public List<PersonalCertDto>? PersonalCerts { get; set; }
    public string? PersonalCertsNote { get; set; }
    public List<UsbDeviceDto>? UsbDevices { get; set; }
    public string? UsbDevicesNote { get; set; }
    public List<NetworkAdapterDto>? NetworkAdapters { get; set; }
    public string? NetworkNote { get; set; }
    public string? ZeroTierNodeId { get; set; }
}

    /// <summary>
    /// Vid and Pid default to empty strings, not null, and every other member is nullable.
    /// </summary>
    public sealed class UsbDeviceDto
{
    public string? Serial { get; set; }
    public string? Name { get; set; }
    public string Vid { get; set; } = "";
    public string Pid { get; set; } = "";
    public string? Manufacturer { get; set; }
    public string? Service { get; set; }
    public string? ComPort { get; set; }
    public int? ProblemCode { get; set; }
}

/// <summary>
/// Users starts as an empty list and Thumbprint as empty. NotBeforeUtc and NotAfterUtc are
/// non-nullable, so if never set both equal default(DateTimeOffset).
/// </summary>
public sealed class PersonalCertDto
{
    public string Thumbprint { get; set; } = "";
    public List<string> Users { get; set; } = new();
    public string? SubjectCn { get; set; }
    public string? Organization { get; set; }
    public string? Title { get; set; }
    public string? Inn { get; set; }
    public string? InnLe { get; set; }
    public string? Ogrn { get; set; }
    public string? IssuerCn { get; set; }
    public DateTimeOffset NotBeforeUtc { get; set; }
    public DateTimeOffset NotAfterUtc { get; set; }
    public bool HasPrivateKey { get; set; }
    public bool Gost { get; set; }
}

public sealed class ProcessInfoDto
{
    public string Name { get; set; } = "";
    public string? Title { get; set; }
    public string? Path { get; set; }
    public string? FileVersion { get; set; }
    public long? SizeBytes { get; set; }
    public DateTimeOffset? Modified { get; set; }
}

    /// <summary>
    /// The result of one method probe, held in KktStatusDto.MethodProbes. ElapsedMs is nullable, so
    /// a probe without timing stays distinct from one that took 0 ms.
    /// </summary>
    public sealed class KktMethodResult
{
    public bool Ok { get; set; }
    public string Method { get; set; } = "";
    public string Detail { get; set; } = "";
    public long? ElapsedMs { get; set; }
    /// <summary>Сработавший COM-порт (пусто для сетевых/драйверных маршрутов).</summary>
    public string? Port { get; set; }
}

    /// <summary>
    /// Four independent registration flags, all false on construction.
    /// </summary>
    public sealed class KktRegFlags
{
    public bool Excise { get; set; }
    public bool Marking { get; set; }
    public bool Catering { get; set; }
    public bool Bso { get; set; }
}
