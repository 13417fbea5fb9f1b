using System.Globalization;
using System.IO;

namespace CrimeAndPunishmentLauncher;

/// <summary>Command-line switches for the launcher itself — the server endpoint, a data
/// folder of its own, UI scale. Only the --name=value form is read.</summary>
internal static class LaunchOptions
{
	public static string? Server { get; private set; }

	/// <summary>Test override for the keyboard-driven language detection.</summary>
	public static string? KeyboardLayouts { get; private set; }

	/// <summary>Where the launcher keeps its own data — the settings file and the log.</summary>
	public static string? DataDir { get; private set; }

	public static float? UiScale { get; private set; }

	public static void Parse(string[] args)
	{
		foreach (var arg in args)
		{
			var eq = arg.IndexOf('=');
			// Arguments without "--" or "=" are skipped. Names are case-insensitive and values are
			// kept verbatim. If a switch repeats, the last one wins.
			if (!arg.StartsWith("--", StringComparison.Ordinal) || eq < 0) continue;

			var name = arg[2..eq].ToLowerInvariant();
			var value = arg[(eq + 1)..];
			switch (name)
			{
				// Trailing slashes are dropped, so "x/" and "x" give the same Server.
				case "server": Server = value.TrimEnd('/'); break;
				case "data-dir":
					// A relative path resolves against the current directory.
					DataDir = Path.GetFullPath(value);
					break;
				case "ui-scale":
					// A value outside 1 to 4, or one that fails to parse, leaves UiScale
					// unchanged.
					if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s is >= 1f and <= 4f)
						UiScale = s;
					break;
				case "keyboard-layouts": KeyboardLayouts = value; break;
			}
		}
	}
}
