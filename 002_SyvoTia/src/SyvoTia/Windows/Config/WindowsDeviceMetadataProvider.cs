/*
 * Builds a one-line "hardware, operating system" descriptor from the WMI manufacturer and model
 * and the registry's Windows product name and display version. Both reads swallow every exception
 * and return nulls, so Format must cope with any part being absent. Format cleans each part, drops
 * firmware placeholder values, and then shortens the result step by step until it fits 128 UTF-16
 * code units.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace SyvoTia.Windows.Config;

/// <summary>
/// Builds a concise device descriptor for server state: manufacturer-provided
/// hardware identity plus the Windows product and display version.
/// </summary>
internal sealed class WindowsDeviceMetadataProvider
{
    private const int MaximumDeviceTypeLength = 128;

    private WindowsDeviceMetadataProvider() { }

    internal static WindowsDeviceMetadataProvider Create() => new();

    internal string GetDeviceType()
    {
        var (manufacturer, model) = ReadComputerProduct();
        var (productName, displayVersion) = ReadWindowsProduct();
        return Format(manufacturer, model, productName, displayVersion);
    }

    internal static string Format(
        string? manufacturer,
        string? model,
        string? productName,
        string? displayVersion)
    {
        // Normalising first makes blank or placeholder values count as null in every later step.
        manufacturer = NormaliseComponent(manufacturer);
        model = NormaliseComponent(model);
        productName = NormaliseComponent(productName);
        displayVersion = NormaliseComponent(displayVersion);

        // For example, manufacturer "Acme", model "X1", product "Windows 11 Pro" and version
        // "23H2" give "Acme X1, Windows 11 Pro 23H2".
        var hardware = FormatHardware(manufacturer, model);
        var operatingSystem = FormatOperatingSystem(productName, displayVersion);
        var descriptor = Combine(hardware, operatingSystem);
        if (descriptor.Length <= MaximumDeviceTypeLength) return descriptor;

        // Keep the operating-system identity if an atypically long model name
        // makes the full string exceed the maximum length.
        operatingSystem = productName ?? "Windows";
        descriptor = Combine(hardware, operatingSystem);
        if (descriptor.Length <= MaximumDeviceTypeLength) return descriptor;

        // If the version itself is unexpectedly long, drop it before falling
        // back to the generic Windows product label.
        operatingSystem = "Windows";
        descriptor = Combine(hardware, operatingSystem);
        if (descriptor.Length <= MaximumDeviceTypeLength) return descriptor;
        // This is the last shortening step: a model that does not already begin with the
        // manufacturer is dropped in favour of the manufacturer alone. If it does begin with it,
        // the hardware stays as the model and is cut below.
        if (manufacturer is not null && model is not null && !StartsWith(model, manufacturer))
            hardware = manufacturer;
        descriptor = Combine(hardware, operatingSystem);
        // Truncation is still needed when the hardware text alone is too long.
        return TruncateAtRuneBoundary(descriptor, MaximumDeviceTypeLength);
    }

    private static (string? Manufacturer, string? Model) ReadComputerProduct()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            // Only the first row is used, because the loop returns on its first pass.
            foreach (ManagementObject product in results)
                return (product["Manufacturer"]?.ToString(), product["Model"]?.ToString());
        }
        // WMI can be disabled by policy or hardened hosts. Device metadata
        // must never block authentication.
        catch (Exception) { }
        // This is reached when the query returns no rows or throws.
        return (null, null);
    }

    private static (string? ProductName, string? DisplayVersion) ReadWindowsProduct()
    {
        try
        {
            // Registry64 reads the 64-bit view of HKLM even when the process is 32-bit.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // Using "as string" turns a missing or non-string value into null.
            return (key?.GetValue("ProductName") as string,
                key?.GetValue("DisplayVersion") as string);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    private static string FormatHardware(string? manufacturer, string? model)
    {
        if (manufacturer is null && model is null) return "Windows PC";
        if (manufacturer is null) return model!;
        // Matching is case-insensitive, so "Acme" with "ACME X1" yields "ACME X1" rather than
        // "Acme ACME X1". A null model yields the manufacturer.
        if (model is null || StartsWith(model, manufacturer)) return model ?? manufacturer;
        return manufacturer + " " + model;
    }

    private static string FormatOperatingSystem(string? productName, string? displayVersion)
    {
        if (productName is null) return "Windows";
        return displayVersion is null ? productName : productName + " " + displayVersion;
    }

    private static string Combine(string hardware, string operatingSystem) =>
        hardware + ", " + operatingSystem;

    private static bool StartsWith(string value, string prefix) =>
        value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private static string? NormaliseComponent(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A null separator splits on any white space, and dropping empty entries collapses runs,
        // so "  Acme\t X1 " becomes "Acme X1".
        var normalised = string.Join(" ", value.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        // The placeholder check runs after collapsing, so "To  be filled by O.E.M." still matches.
        return IsPlaceholder(normalised) ? null : normalised;
    }

    private static bool IsPlaceholder(string value)
    {
        // These are whole-string, case-insensitive comparisons, so "Unknown Model" is kept.
        return value.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            || value.Equals("default string", StringComparison.OrdinalIgnoreCase)
            || value.Equals("system product name", StringComparison.OrdinalIgnoreCase)
            || value.Equals("to be filled by o.e.m.", StringComparison.OrdinalIgnoreCase)
            || value.Equals("to be filled by oem", StringComparison.OrdinalIgnoreCase);
    }

    private static string TruncateAtRuneBoundary(string value, int maximumLength)
    {
        if (value.Length <= maximumLength) return value;
        var safeEnd = maximumLength;
        // This step backs off one character when the cut would split a surrogate pair. With a
        // maximum of 128, a high surrogate at index 127 and a low one at 128, the result is 127
        // characters long.
        if (safeEnd > 0 &&
            char.IsHighSurrogate(value[safeEnd - 1]) &&
            safeEnd < value.Length &&
            char.IsLowSurrogate(value[safeEnd]))
        {
            safeEnd--;
        }
        return value[..safeEnd];
    }
}
