using System.Text.Json;

namespace SyvoTia.Windows.Config;

internal sealed class ServerVisibilitySettings
{
	private const string FileName = "hidden-server-keys.v1.json";

	private readonly string _path;
	/// <summary>
	/// Keys are compared ordinally, so matching is case-sensitive.
	/// </summary>
	private readonly HashSet<string> _hiddenKeys;

	// Whether the persisted file existed when the settings were constructed.
	internal bool ExistedAtStartup { get; }

	internal ServerVisibilitySettings()
	{
		var folder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"SyvoTia");
		_path = Path.Combine(folder, FileName);
		// Checked before Load runs, so a file that later fails to parse still counts as existing.
		ExistedAtStartup = File.Exists(_path);
		_hiddenKeys = Load();
	}

	internal bool IsHidden(string serverKey) => _hiddenKeys.Contains(serverKey);

	/// <summary>
	/// First-install default visibility only: hides the supplied non-empty keys
	/// when the persisted file did not exist at construction, and saves the
	/// union with any already loaded keys. Otherwise, or for empty input,
	/// nothing happens.
	/// </summary>
	internal void InitializeFirstInstallHiddenKeys(IEnumerable<string> serverKeys)
	{
		if (ExistedAtStartup)
			return;

		var keys = serverKeys.Where(key => !string.IsNullOrWhiteSpace(key)).ToArray();
		if (keys.Length == 0)
			return;

		_hiddenKeys.UnionWith(keys);
		Save();
	}

	internal void SetHidden(string serverKey, bool hidden)
	{
		if (hidden) _hiddenKeys.Add(serverKey);
		else _hiddenKeys.Remove(serverKey);
		Save();
	}

	/// <summary>
	/// A missing, unreadable or malformed file gives an empty set, and blank keys in the file are
	/// dropped.
	/// </summary>
	private HashSet<string> Load()
	{
		try
		{
			if (!File.Exists(_path))
				return new HashSet<string>(StringComparer.Ordinal);

			var parsed = JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path));
			return parsed is null
				? new HashSet<string>(StringComparer.Ordinal)
				: new HashSet<string>(parsed.Where(key => !string.IsNullOrWhiteSpace(key)), StringComparer.Ordinal);
		}
		catch (IOException) { return new HashSet<string>(StringComparer.Ordinal); }
		catch (UnauthorizedAccessException) { return new HashSet<string>(StringComparer.Ordinal); }
		catch (JsonException) { return new HashSet<string>(StringComparer.Ordinal); }
	}

	private void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			// Writes to a temp file and then moves it over the target, so an interrupted write
			// leaves the earlier file intact.
			var temp = _path + ".tmp";
			File.WriteAllText(temp, JsonSerializer.Serialize(_hiddenKeys));
			File.Move(temp, _path, overwrite: true);
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}
}
