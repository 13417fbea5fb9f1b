/*
 * IOException whose message is the summary, plus a callback that builds a longer description only
 * when invoked.
 */
using System;
using System.IO;

namespace CrimeAndPunishmentLauncher;

public sealed class ServerUnavailableException(string summary, Func<string> describe) :
    IOException(summary)
{
    public Func<string> Describe { get; } = describe;
}
