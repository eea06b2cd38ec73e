/*
 * Holds the Kkt section of the status report and the smaller DTOs used by it and by the agent
 * status: USB and COM port details, service states, firewall profiles, network adapters and
 * installed programs. Apart from ChannelLabel, these are plain property bags. ChannelLabel turns
 * ConnectionType, QueriedVia and Address into one display string, so adding a connection kind
 * needs a matching switch arm there.
 */
using System;
using System.Collections.Generic;

namespace Lanterex.Contracts;

/// <summary>
/// Vendor, Model, ConnectionType, Address and the other plain strings default to empty and the
/// lists to empty collections, while most later members are nullable. UnsentOfdCount, Confidence
/// and IsBusy read 0 or false if never set.
/// </summary>
public sealed class KktStatusDto
{
    public string Vendor { get; set; } = "";
    public string Model { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public string Address { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public string? DriverVersion { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? FirmwareBuild { get; set; }
    public DateTimeOffset? FirmwareDate { get; set; }
    public string? OrgName { get; set; }
    public string? OrgAddress { get; set; }
    public string? RegNumber { get; set; }
    public string? SerialNumber { get; set; }
    public string? Inn { get; set; }
    public double Confidence { get; set; }
    public bool IsBusy { get; set; }
    public KktPresence Presence { get; set; }

    public DateTimeOffset? FnValidUntil { get; set; }
    public int UnsentOfdCount { get; set; }
    public DateTimeOffset? UnsentOfdSince { get; set; }
    public string? OfdName { get; set; }

    public bool TspiotLink { get; set; }
    public string QueriedVia { get; set; } = "";
    public string ShiftState { get; set; } = "";
    /// <summary>
    /// TaxSystems starts as an empty array, not null.
    /// </summary>
    public string[] TaxSystems { get; set; } = Array.Empty<string>();
    public string MainTaxSystem { get; set; } = "";
    public KktRegFlags Flags { get; set; } = new();

    /// <summary>
    /// MethodProbes starts empty, and its timestamp MethodProbesUtc is a separate nullable value.
    /// </summary>
    public List<KktMethodResult> MethodProbes { get; set; } = new();
    public DateTimeOffset? MethodProbesUtc { get; set; }
    public string? KnownComChannel { get; set; }
    public string? KnownEthChannel { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
    public KktUsbInfoDto? UsbPhysical { get; set; }
    public List<string> NetHints { get; set; } = new();

    public int? OfdExchangeBits { get; set; }
    public string? OfdHost { get; set; }
    public int? OfdPort { get; set; }
    public string? OfdInn { get; set; }
    public string? OfdChannel { get; set; }
    public string? IsmHost { get; set; }
    public int? IsmPort { get; set; }
    public int? IsmUnsentCount { get; set; }
    public bool? NcmSupported { get; set; }
    public string? FnSerial { get; set; }
    public string? FfdVersion { get; set; }
    public DateTimeOffset? KktRegDate { get; set; }
    public DateTimeOffset? PiotLicenseUntil { get; set; }
    public string? PiotLicenseState { get; set; }
    public string? RegModesText { get; set; }
    public int? VatMode { get; set; }
    public string? TaxTableText { get; set; }
    public string? FactTaxRates { get; set; }
    public string? DefaultTaxRate { get; set; }
    public string? OfdErrorText { get; set; }
    public DateTimeOffset? OfdLastConnectAt { get; set; }
    public DateTimeOffset? OfdLastSentAt { get; set; }
    public DateTimeOffset? LastOkpAt { get; set; }
    public string? FnWarnings { get; set; }
    public int? KktClockDriftSec { get; set; }
    public bool? DeepRead { get; set; }
    public bool? FnFlagsRead { get; set; }
    public bool? ShiftParamsRead { get; set; }
    public bool? OfdErrorsRead { get; set; }
    public int? ShiftNumber { get; set; }
    public int? ShiftReceipts { get; set; }
    public double? ShiftRevenue { get; set; }
    public double? ShiftCash { get; set; }
    public double? ShiftElectron { get; set; }
    public double? ShiftOtherPay { get; set; }
    public double? CashInDrawer { get; set; }
    public int? EcrMode { get; set; }
    public string? EcrModeText { get; set; }
    public int? EcrSubmode { get; set; }
    public int? PaperWidthMm { get; set; }
    public bool? PaperWidthToggleSupported { get; set; }
    public DateTimeOffset? PiotLegalUntil { get; set; }
    public DateTimeOffset? PiotCommercialUntil { get; set; }
    public DateTimeOffset? PiotFunctionsUntil { get; set; }

    /// <summary>Человекочитаемое описание канала связи с ККТ.</summary>
    public string ChannelLabel()
    {
        // The channel is lowercased, so matching is case-insensitive and an unknown channel is
        // echoed back in lower case. The ?? guards against a null assigned at runtime despite the
        // empty-string defaults.
        var channel = (ConnectionType ?? "").ToLowerInvariant();
        // An empty ConnectionType, or one equal to "poscenter", defers to QueriedVia. For example,
        // ConnectionType "" with QueriedVia "EOT" selects the "eot" arm. The "poscenter" arm is
        // therefore reached only when QueriedVia itself is "poscenter", and a "poscenter"
        // ConnectionType with an empty QueriedVia yields an empty label.
        if (string.IsNullOrEmpty(channel) || channel == "poscenter")
            channel = (QueriedVia ?? "").ToLowerInvariant();
        var address = Address ?? "";
        // Address is appended only for ethernet, com, poscenter and unknown channels. For example,
        // ConnectionType "COM" with Address "COM3" gives the COM-port label followed by " COM3",
        // and ConnectionType "Serial2" with Address "X" gives "serial2 X".
        return channel switch
        {
            "dkktlist" => "dkktList (через ЕСМ, порт не занимаем)",
            "ethernet" => string.IsNullOrEmpty(address) ? "Ethernet/RNDIS" : "Ethernet/RNDIS " + address,
            "com" => string.IsNullOrEmpty(address) ? "COM-порт" : "COM-порт " + address,
            "usb" => "USB (через atol-grpc-service)",
            "driver" => "драйвер (сохранённые настройки)",
            "eot" => "локальный (gRPC-сервис ДТО10)",
            "poscenter" => string.IsNullOrEmpty(address) ? "прямой (POScenter)" : "прямой " + address,
            "" => "",
            _ => string.IsNullOrEmpty(address) ? channel : channel + " " + address,
        };
    }
}

    /// <summary>
    /// ComPorts starts empty, and Present is false until set.
    /// </summary>
    public sealed class KktUsbInfoDto
{
    public string? Serial { get; set; }
    public string? Pid { get; set; }
    public List<KktComPortDto> ComPorts { get; set; } = new();
    public bool Present { get; set; }
}

public sealed class KktComPortDto
{
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    /// <summary>Имя COM-порта (<c>"COM3"</c>).</summary>
    public string Port { get; set; } = "";
}

    /// <summary>
    /// Manageable is the only member here that defaults to true; the other booleans start false.
    /// </summary>
    public sealed class ServiceStatusDto
{
    public ServiceState State { get; set; }
    public bool StopForbidden { get; set; }
    public bool StopNotAccepted { get; set; }

    public bool Important { get; set; }
    public string? Description { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Manageable { get; set; } = true;
}

    /// <summary>
    /// Domain, Private and Public are nullable per-profile values, so null means unknown and not
    /// off. RestoreAtUtc stays null when no restore time is set.
    /// </summary>
    public sealed class FirewallStateDto
{
    public bool? Domain { get; set; }
    public bool? Private { get; set; }
    public bool? Public { get; set; }
    public bool PolicyManaged { get; set; }
    public bool OffByLanterex { get; set; }
    public DateTimeOffset? RestoreAtUtc { get; set; }
}

/// <summary>
/// Kind is one of the NetworkAdapterKind codes.
/// </summary>
public sealed class NetworkAdapterDto
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = NetworkAdapterKind.Other;
    public string? Description { get; set; }
    public string? Mac { get; set; }
    /// <summary>
    /// Ips starts as an empty list and Up as false.
    /// </summary>
    public List<string> Ips { get; set; } = new();
    public bool Up { get; set; }
}

/// <summary>
/// Only Name is non-null; Version and Publisher may be absent.
/// </summary>
public sealed class InstalledProgramDto
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Publisher { get; set; }
}
