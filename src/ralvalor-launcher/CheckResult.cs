/*
 * Immutable record holding counts, pending download bytes and an optional build timestamp.
 */
using System;

namespace CrimeAndPunishmentLauncher;

public sealed record CheckResult(int Total, int ToDownload, long DownloadBytes, DateTimeOffset? Built);
