/*
 * Transport holding a password and a handshake value. ToString returns only the type name, which
 * keeps the password out of its output.
 */
namespace SyvoTia.Windows.Domain;

internal sealed class ShadowTlsTransport(string password, string handshake) : VpnTransport
{
	internal string Password { get; } = password;

	internal string Handshake { get; } = handshake;

	public override string ToString() => nameof(ShadowTlsTransport);
}
