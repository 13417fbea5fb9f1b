using System.Diagnostics;
using System.IO;

namespace CrimeAndPunishmentLauncher;

/// <summary>Append-only log in the launcher's data folder — what a bug report attaches.</summary>
internal static class LauncherLog
{
	private static string LogPath => Path.Combine(LauncherSettings.SettingsDir, "launcher.log");

	// Past this size the log is started over.
	private const long MaxBytes = 1024 * 1024;

	public static void Write(string text)
	{
		try
		{
			Directory.CreateDirectory(LauncherSettings.SettingsDir);
			// Past 1,048,576 bytes the file is deleted, so the log restarts with this line.
			if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
				File.Delete(LogPath);
			File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Debug.WriteLine($"log: {ex.Message}"); }
	}
}
