/*
 * Record bundling the server, the Xray UUID and the routing mode for one connection.
 */
using SyvoTia.Windows.Core;

namespace SyvoTia.Windows.Domain;

internal sealed record VpnConnectionSnapshot(
	VpnServer Server,
	string XrayUuid,
	VpnRoutingMode RoutingMode);
