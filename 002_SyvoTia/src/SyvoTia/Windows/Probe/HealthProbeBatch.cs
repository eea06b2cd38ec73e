using SyvoTia.Windows.Domain;

namespace SyvoTia.Windows.Probe;

/// <summary>
/// One pass of the health loop: which servers to probe, why, and the catalog generation they
/// were taken from, so a pass over an older server list can be recognised as stale.
/// </summary>
internal sealed record HealthProbeBatch(
    HealthProbeBatchKind Kind,
    IReadOnlyList<VpnServer> Servers,
    int CatalogGeneration);
