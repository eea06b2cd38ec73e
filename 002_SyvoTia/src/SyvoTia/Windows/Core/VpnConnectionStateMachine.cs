/*
 * Tracks the connection state and raises StatusChanged with the matching display status only when
 * the state really changes. VpnConnectionStatus maps each state to its label, its action-button
 * text and whether that action is enabled.
 */
namespace SyvoTia.Windows.Core;

public sealed class VpnConnectionStateMachine
{
	public event EventHandler<VpnConnectionStatus>? StatusChanged;

	/// <summary>
	/// Starts at the enum's default value, and no event fires for that initial state.
	/// </summary>
	public VpnConnectionState CurrentState { get; private set; }

	public VpnConnectionStatus CurrentStatus => VpnConnectionStatus.FromState(CurrentState);

	public void TransitionTo(VpnConnectionState state)
	{
		// A repeated transition to the current state is ignored, so subscribers never get
		// duplicate notifications.
		if (CurrentState == state)
			return;

		CurrentState = state;
		StatusChanged?.Invoke(this, CurrentStatus);
	}
}

public sealed record VpnConnectionStatus(
	VpnConnectionState State,
	string DisplayText,
	string ActionText,
	bool IsActionEnabled)
{
	/// <summary>
	/// The action is disabled only in the transitional states Connecting and Disconnecting. An
	/// undefined enum value throws, which also makes CurrentStatus throw.
	/// </summary>
	public static VpnConnectionStatus FromState(VpnConnectionState state) => state switch
	{
		VpnConnectionState.Disconnected => new VpnConnectionStatus(state, "Выключено", "Включить VPN", true),
		VpnConnectionState.Connecting => new VpnConnectionStatus(state, "Подключение…", "Подключение…", false),
		VpnConnectionState.Connected => new VpnConnectionStatus(state, "Подключено", "Выключить VPN", true),
		VpnConnectionState.Disconnecting => new VpnConnectionStatus(state, "Отключение…", "Отключение…", false),
		VpnConnectionState.Error => new VpnConnectionStatus(state, "Ошибка подключения", "Повторить", true),
		_ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
	};
}
