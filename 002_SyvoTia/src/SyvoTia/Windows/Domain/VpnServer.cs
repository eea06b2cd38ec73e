namespace SyvoTia.Windows.Domain;

/// <summary>
/// One server of the catalog. Key is "{Host}:{Port}", the form the cache checks on load.
/// </summary>
internal sealed class VpnServer(string key, string host, int port, VpnTransport transport, string country, string city)
{
	internal string Key { get; } = key;

	internal string Host { get; } = host;

	internal int Port { get; } = port;

	internal VpnTransport Transport { get; } = transport;

	internal string Country { get; } = country;

	internal string City { get; } = city;
}
