/*
 * Reports no god-mode device id, as the method returns null.
 */
namespace SyvoTia.Windows.Config;

internal static class MvpVpnCredentials
{
	private const string LocalFileName = "syvotia.local.json";

	internal static string? TryGetGodModeDeviceId()
	{
		return null;
	}
}
