/*
 * Holds two VPN recovery flags, both true by default, and persists them as JSON under local
 * application data. The constructor loads the file straight away. Each setter changes its flag and
 * then rewrites the whole file, so the in-memory value changes even if the write fails.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SyvoTia.Windows.Config;

internal sealed class VpnRecoverySettings
{
    private const string FileName = "vpn-recovery-settings.v1.json";
    private readonly string _path;

    internal bool AutoSwitchRegion { get; private set; } = true;
    internal bool ReconnectVpn { get; private set; } = true;

    internal VpnRecoverySettings()
    {
        // The path is always a file inside a folder, which is why Save can rely on
        // GetDirectoryName being non-null.
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyvoTia",
            FileName);
        Load();
    }

    internal void SetAutoSwitchRegion(bool value)
    {
        AutoSwitchRegion = value;
        Save();
    }

    internal void SetReconnectVpn(bool value)
    {
        ReconnectVpn = value;
        Save();
    }

    private void Load()
    {
        // Missing, unreadable or malformed files are ignored and the defaults are kept; a parse
        // failure assigns neither flag.
        try
        {
            if (!File.Exists(_path)) return;
            var stored = JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(_path));
            if (stored is null) return;
            // The stored fields are nullable so that a file lacking a property keeps the true
            // default instead of reading as false.
            AutoSwitchRegion = stored.AutoSwitchRegion ?? true;
            ReconnectVpn = stored.ReconnectVpn ?? true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a sibling .tmp file and moving it over the target replaces the settings
            // file whole rather than leaving it half-written.
            var tempPath = _path + ".tmp";
            File.WriteAllText(
                tempPath,
                JsonSerializer.Serialize(new StoredSettings(AutoSwitchRegion, ReconnectVpn)));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed record StoredSettings(bool? AutoSwitchRegion, bool? ReconnectVpn);
}
