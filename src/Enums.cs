/*
 * Shared enumerations for server reachability and which icon a button shows.
 */
namespace CrimeAndPunishmentLauncher;

public enum ServerState { Checking, Online, Offline }

public enum ButtonIcon { None, Play, Download }
