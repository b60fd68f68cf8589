namespace Valvalix.Patch;

/// <summary>Фазы обновления на едином прогрессе.</summary>
public enum UpdatePhase { Preparing, Scanning, Downloading, Verifying, Applying, Done }

/// <summary>Контракт взаимодействия ОС с ядром.</summary>
public interface ILauncherEngine
{
	Platform Platform { get; }
	string LauncherVersion { get; }
	ServerEndpoint DefaultServer { get; }
	string GameDir { get; }
	LauncherSettings Settings { get; }
	void SaveSettings();

	Task<CheckResult> CheckAsync(CancellationToken ct = default);
	/// <summary>Уточнение нехватки места свежим замером диска.</summary>
	Task<CheckResult> RecheckSpaceAsync(CancellationToken ct = default);
	/// <summary>Обновляет игру; repair — по хешам.</summary>
	Task UpdateAsync(bool repair, IProgress<UpdateProgress> progress, CancellationToken ct = default);
	Task<bool> UpdateLauncherAndRestartAsync(IProgress<UpdateProgress> progress, CancellationToken ct = default);

	IGameProcess Launch();
	bool IsGameRunning { get; }

	Task<ServerStatus> PingServerAsync(ServerEndpoint server, CancellationToken ct = default);
	/// <summary>Перенос игровой папки целиком; стопор при недохвате места на целевом диске.</summary>
	Task MoveGameAsync(string newDir, IProgress<UpdateProgress> progress, CancellationToken ct = default);
	void OpenFolder(string which);
	Task UninstallAsync(CancellationToken ct = default);

	Task<IReadOnlyList<OtherGame>> OtherGamesAsync(CancellationToken ct = default);
	Task SwitchToAsync(OtherGame game, IProgress<UpdateProgress> progress, CancellationToken ct = default);
	void Log(string message, Exception ex = null);
}

public interface IGameProcess
{
	bool HasExited { get; }
	event EventHandler Exited;
}

public interface IDiskSpace
{
	long FreeBytes(string path);
	/// <summary>Корень тома: C:\ или /.</summary>
	string VolumeRoot(string path);
}
