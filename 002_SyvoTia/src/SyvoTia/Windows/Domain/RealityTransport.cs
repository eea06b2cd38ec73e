namespace SyvoTia.Windows.Domain;

/// <summary>
/// Carries the VLESS-Reality settings of a server: key pair half, short id, camouflage name,
/// flow and TLS fingerprint.
/// </summary>
internal sealed class RealityTransport(string publicKey, string shortId, string serverName, string flow, string fingerprint)
	: VpnTransport
{
	internal string PublicKey { get; } = publicKey;

	internal string ShortId { get; } = shortId;

	internal string ServerName { get; } = serverName;

	internal string Flow { get; } = flow;

	internal string Fingerprint { get; } = fingerprint;

	public override string ToString() => nameof(RealityTransport);
}
