namespace CrimeAndPunishmentLauncher;

/// <summary>"Phase: detail" in the UI language; Fraction of the bytes, 0 when unknown.</summary>
public sealed record UpdateProgress(string Message, double Fraction);
