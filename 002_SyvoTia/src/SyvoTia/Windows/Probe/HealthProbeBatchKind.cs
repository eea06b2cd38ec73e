/*
 * Names the three kinds of health probe batch; no logic here.
 */
using System.Net.Sockets;

namespace SyvoTia.Windows.Probe
{
    internal enum HealthProbeBatchKind
    {
        ActivePeriodic,

        FullCatalogPeriodic,

        FailoverDiscovery
    }
}
