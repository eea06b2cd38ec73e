/*
 * Exposes version and build strings taken from the assembly's AssemblyMetadata attributes, which
 * are read once into an ordinal, case-sensitive dictionary when the class is first used. Each
 * string property looks up its key and falls back to a fixed default when the key is absent or
 * blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SyvoTia.Windows.Build;

/// <summary>
/// Provides the build identifier. The values are read from assembly metadata.
/// </summary>
internal static class BuildInformation
{
    private const string FallbackVersionName = "1.0";
    private const string FallbackBuildNumber = "1";

    /// <summary>
    /// Keys must be unique, because a repeated key makes ToDictionary throw while the type
    /// initialises.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Metadata =
        typeof(BuildInformation).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value,
                StringComparer.Ordinal);

    internal static string VersionName => Get("SyvoTiaVersionName", FallbackVersionName);
    internal static string BuildNumber => Get("SyvoTiaBuildNumber", FallbackBuildNumber);

    /// <summary>
    /// A non-numeric, zero or negative build number gives 1, so "abc" or "0" both yield 1.
    /// </summary>
    internal static int BuildNumberValue =>
        int.TryParse(BuildNumber, out var value) && value > 0 ? value : 1;

    /// <summary>
    /// With both fallbacks in effect this gives "1.0(1)".
    /// </summary>
    internal static string DisplayVersion => $"{VersionName}({BuildNumber})";

    internal static string AuthBuildVersion => DisplayVersion;

    private static string Get(string key, string fallback)
    {
        return Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }
}
