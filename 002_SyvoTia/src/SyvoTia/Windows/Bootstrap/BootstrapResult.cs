/*
 * Describes the outcome of bootstrapping: a state plus optional account, server, build, download
 * and renewal data, all defaulting to null or zero.
 */
namespace SyvoTia.Windows.Bootstrap;

internal sealed record BootstrapResult(
    BootstrapState State,
    string? XrayUuid = null,
    IReadOnlyList<Domain.VpnServer>? Servers = null,
    string? Email = null,
    DateOnly? ExpiresAt = null,
    Uri? LandingUri = null,
    string? MyRefId = null,
    string? RefIdUsed = null,
    int RefUsesCount = 0,
    int? WindowsLatestBuildNumber = null,
    WindowsBuildStatus? BuildStatus = null,
    Uri? ApkDownloadUri = null,
    Uri? DmgDownloadUri = null,
    Uri? WindowsDownloadUri = null,
    Uri? TelegramChannelUri = null,
    int DiscountFinal = 0,
    IReadOnlyList<RenewalOption>? RenewalOptions = null,
    FamilySnapshot? Family = null)
{
    /// <summary>
    /// Carries only the state, and every payload field keeps its null or zero default.
    /// </summary>
    internal static BootstrapResult LocalConfigurationError() =>
        new(BootstrapState.LocalConfigurationError);

    /// <summary>
    /// Likewise state-only, for network failures.
    /// </summary>
    internal static BootstrapResult NetworkError() =>
        new(BootstrapState.NetworkError);

    /// <summary>
    /// State-only result for a protocol error.
    /// </summary>
    internal static BootstrapResult ProtocolError() =>
        new(BootstrapState.ProtocolError);
}
