namespace Valvalix.Patch;

/// <summary>The phases of an update, on one progress bar.</summary>
public enum UpdatePhase { Preparing, Scanning, Downloading, Verifying, Applying, Done }

/// <summary>The contract between the shell and the engine.</summary>
public interface ILauncherEngine
{
	Platform Platform { get; }
	string LauncherVersion { get; }
	ServerEndpoint DefaultServer { get; }
	string GameDir { get; }
	LauncherSettings Settings { get; }
	/// <summary>
	/// LauncherEngine wraps a save failure in UpdateException, so the window gets a sentence it can
	/// show.
	/// </summary>
	void SaveSettings();

	Task<CheckResult> CheckAsync(CancellationToken ct = default);
	/// <summary>Settles a shortage of disk space with a fresh measure of the drive.</summary>
	Task<CheckResult> RecheckSpaceAsync(CancellationToken ct = default);
	/// <summary>Updates the game; repair checks every file by its hash.</summary>
	Task UpdateAsync(bool repair, IProgress<UpdateProgress> progress, CancellationToken ct = default);
	/// <summary>
	/// True when a new launcher was started and this one should give way. False when there is no
	/// installed copy to replace or nothing differs.
	/// </summary>
	Task<bool> UpdateLauncherAndRestartAsync(IProgress<UpdateProgress> progress, CancellationToken ct = default);

	/// <summary>
	/// Throws UpdateException when the game can't start. The returned handle raises Exited when the
	/// game ends.
	/// </summary>
	IGameProcess Launch();
	bool IsGameRunning { get; }

	Task<ServerStatus> PingServerAsync(ServerEndpoint server, CancellationToken ct = default);
	/// <summary>Moves the whole game folder; stops when the target drive is short of space.</summary>
	Task MoveGameAsync(string newDir, IProgress<UpdateProgress> progress, CancellationToken ct = default);
	/// <summary>
	/// Only "game", "logs" and "state" are accepted. Any other name throws ArgumentException.
	/// </summary>
	void OpenFolder(string which);
	Task UninstallAsync(CancellationToken ct = default);

	/// <summary>
	/// LauncherEngine returns an empty list when no catalog address is set or the catalog can't be
	/// had.
	/// </summary>
	Task<IReadOnlyList<OtherGame>> OtherGamesAsync(CancellationToken ct = default);
	Task SwitchToAsync(OtherGame game, IProgress<UpdateProgress> progress, CancellationToken ct = default);
	void Log(string message, Exception? ex = null);
}

public interface IGameProcess
{
	bool HasExited { get; }
	event EventHandler Exited;
}

public interface IDiskSpace
{
	/// <summary>
	/// LauncherEngine treats a throw here as an unknown figure and uses long.MaxValue, so the space
	/// check does not block on it.
	/// </summary>
	long FreeBytes(string path);
	/// <summary>The volume's root: C:\ or /.</summary>
	string VolumeRoot(string path);
}
