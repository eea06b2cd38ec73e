/*
 * Holds compile-time build flags and the auth addresses. AuthEndpoint resolves the absolute path
 * /api/auth against the primary base only, so it does not use the fallback.
 */
namespace SyvoTia.Windows.Config;

internal static class SyvotiaBuildConfiguration
{
	internal const bool IsTest = false;
	internal const bool IsStartupLoggingEnabled = false;
	internal const bool IsGodModeEnabled = false;

	internal static Uri AuthPrimaryBaseUri { get; } = new("https://auth-primary.example");
	internal static Uri AuthFallbackBaseUri { get; } = new("https://auth-fallback.example:8443");
	internal static Uri AuthEndpoint { get; } = new(AuthPrimaryBaseUri, "/api/auth");
}
