/*
 * Finds geoip-ru.srs under Assets beside the app binaries and returns its full path, throwing
 * InvalidOperationException if it is missing or empty.
 */
namespace SyvoTia.Windows.Config;

internal static class GeoIpRuleSet
{
	private const string FileName = "geoip-ru.srs";

	internal static string ResolvePublishedPath()
	{
		var file = new FileInfo(
			Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Assets", FileName)));
		if (!file.Exists || file.Length == 0)
			throw new InvalidOperationException("Не найден необходимый файл правил маршрутизации.");

		return file.FullName;
	}
}
