using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace CrimeAndPunishmentLauncher;

/// <summary>User settings persisted across launcher runs, so the install folder choice
/// sticks instead of being asked again on every run.</summary>
internal sealed class LauncherSettings
{
	/// <summary>Where the launcher keeps its own data: the settings file and the log next
	/// to it. --data-dir relocates all of it.</summary>
	internal static string SettingsDir => LaunchOptions.DataDir
		?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrimeAndPunishmentLauncher");

	/// <summary>
	/// Follows --data-dir, so LaunchOptions.Parse must run before the first Load, Save or log
	/// write.
	/// </summary>
	private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");

	/// <summary>Where the default game folder lives.</summary>
	public static string DefaultGameFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelleNo");

	/// <summary>
	/// Also the value when the JSON has no GameFolder property.
	/// </summary>
	public string GameFolder { get; set; } = DefaultGameFolder;

	/// <summary>Two-letter UI language; null until one has been saved.</summary>
	public string? Language { get; set; }

	/// <summary>Reads the saved settings; a missing, unreadable or folder-less file gives
	/// the defaults.</summary>
	public static LauncherSettings Load()
	{
		try
		{
			if (File.Exists(SettingsPath))
			{
				var loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath));
				// A blank GameFolder discards the whole file, so a saved Language is lost too.
				if (loaded != null && !string.IsNullOrWhiteSpace(loaded.GameFolder))
					return loaded;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			Debug.WriteLine($"settings: {ex.Message}");
		}

		return new LauncherSettings();
	}

	public void Save()
	{
		try
		{
			Directory.CreateDirectory(SettingsDir);
			// Rewrites the whole file with every public property.
			File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Not fatal — worst case the next run starts from the defaults.
			Debug.WriteLine($"settings: {ex.Message}");
		}
	}
}
