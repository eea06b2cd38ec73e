/*
 * Holds the selected routing mode and raises RoutingModeChanged only when a different value is
 * assigned.
 */
namespace SyvoTia.Windows.Core;

internal sealed class VpnUiState
{
	internal event EventHandler? RoutingModeChanged;

	private VpnRoutingMode _routingMode;
	internal VpnRoutingMode RoutingMode
	{
		get => _routingMode;
		set
		{
			if (_routingMode == value) return;
			_routingMode = value;
			RoutingModeChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
