/*
 * Counts from one update: manifest files, files fetched, their bytes, and removed files.
 */
namespace CrimeAndPunishmentLauncher;

public sealed record UpdateResult(int Total, int Downloaded, long DownloadedBytes, int Removed);
