namespace SyvoTia.Windows.Domain;

/// <summary>
/// Base of the transports a server can be reached by; each kind carries its own settings.
/// </summary>
internal abstract class VpnTransport
{
}
