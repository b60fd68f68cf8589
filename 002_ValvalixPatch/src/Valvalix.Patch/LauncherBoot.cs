using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;

namespace Valvalix.Patch;

/// <summary>What the launcher hands to <see cref="LauncherBoot.Handle"/>.</summary>
public sealed class BootOptions
{
    /// <summary>The brand icon, for the desktop entry a self-install writes.</summary>
    public byte[]? IconPng { get; init; }
}

/// <summary>Whether the launcher goes on to its window, and what the command line asked of it.</summary>
public sealed record BootResult(BootAction Action, int ExitCode, bool Uninstall, bool Updated);

/// <summary>
/// The launcher's start, before any window: one launcher per brand (a second start brings the first to the front and exits),
/// a single-file build started from anywhere but its place installs itself there and starts that copy, and a launcher
/// started with <c>--updated</c> clears what the one it replaced left.
/// </summary>
public static class LauncherBoot
{
    /// <summary>
    /// The lock file is opened with FileShare.None and held for the process's life. A second
    /// start's open throws IOException, which is how it knows another launcher is running.
    /// </summary>
    static FileStream? instanceLock;
    /// <summary>
    /// This cancels the listener for front requests. It is null while no listener runs.
    /// </summary>
    static CancellationTokenSource? listening;

    /// <summary>The launcher's informational version, without the commit that follows a '+'.</summary>
    public static string Version { get; } =
        ((Assembly.GetEntryAssembly() ?? typeof(LauncherBoot).Assembly).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    /// <summary>Raised (off the UI thread) when another start of this launcher asks this one to come to the front.</summary>
    public static event Action? FrontRequested;

    /// <summary>
    /// The singleFile flag comes from Assembly.Location: a single-file bundle reports an empty
    /// location.
    /// </summary>
    public static BootResult Handle(string[] args, BootOptions options) =>
        Handle(args, options, InstallLayout.ForCurrentOs(), DesktopPaths.ForCurrentUser(Platforms.Current), Environment.ProcessPath,
            string.IsNullOrEmpty(typeof(LauncherBoot).Assembly.Location), Process.Start);

    internal static BootResult Handle(string[] args, BootOptions options, InstallLayout layout, DesktopPaths desktop, string? processPath,
        bool singleFile, Func<ProcessStartInfo, Process?> start)
    {
        var uninstall = args.Contains("--uninstall");
        var updated = args.Contains("--updated");
        var log = EngineLog.For(layout.LogsDir, "launcher");

        // The lock file lives in StateDir, so the folder must exist before TakeLock.
        Directory.CreateDirectory(layout.StateDir);
        // The pipe name comes from the install root alone, so the running launcher and this start
        // compute the same name.
        var pipe = PipeName(layout);
        try { instanceLock = TakeLock(layout); }
        catch (IOException)
        {
            log.Info("another launcher is running: asking it to come to the front");
            try
            {
                using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
                // Wait at most 2000 ms for the running launcher. A failure is only logged, and
                // this start still exits with code 0.
                client.Connect(2000);
                // The byte's value means nothing. The listener raises FrontRequested for any read.
                client.WriteByte(1);
            }
            catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { log.Warn("the running launcher didn't answer", e); }
            return new BootResult(BootAction.Exit, 0, uninstall, updated);
        }

        // Only a single-file build that is not already at the installed path copies itself there.
        if (singleFile && processPath is not null && !InstallLayout.SamePath(processPath, layout.LauncherExe))
        {
            try
            {
                SelfInstall(processPath, layout, desktop, options, log);
                // The lock must be let go before the installed copy starts. Otherwise that copy
                // would find the lock taken and just ask this one to come to the front.
                ReleaseInstance();
                var info = new ProcessStartInfo(layout.LauncherExe) { UseShellExecute = false, WorkingDirectory = layout.LauncherDir };
                // The arguments are passed on unchanged, so --uninstall and --updated reach the
                // installed copy.
                foreach (var a in args) info.ArgumentList.Add(a);
                start(info)?.Dispose();
                return new BootResult(BootAction.Exit, 0, uninstall, updated);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // This copy still works from where it is, and is the launcher again if it had let go.
                instanceLock ??= TakeLock(layout);
                // The lock is taken again, if needed, before this copy carries on as the launcher
                // from its current place.
                log.Error($"installing the launcher to {layout.LauncherExe} failed; running from {processPath}", e);
            }
        }

        // The listener starts only on the path that continues to the window.
        listening = new CancellationTokenSource();
        _ = ListenAsync(pipe, listening.Token, log);
        // The .old file is left by LauncherFiles.Replace. It is cleared only on a start that was
        // told --updated.
        if (updated && FileOps.TryDelete(LauncherFiles.OldPath(layout.LauncherExe))) log.Info("updated: the replaced launcher's file is cleared");
        return new BootResult(BootAction.Continue, 0, uninstall, updated);
    }

    /// <summary>Lets a new launcher take this one's place: called just before it is started.</summary>
    public static void ReleaseInstance()
    {
        // The listener is cancelled first, then the lock is released. Both fields are nulled, so a
        // second call does nothing.
        listening?.Cancel();
        listening = null;
        instanceLock?.Dispose();
        instanceLock = null;
    }

    static void SelfInstall(string processPath, InstallLayout layout, DesktopPaths desktop, BootOptions options, EngineLog log)
    {
        Directory.CreateDirectory(layout.LauncherDir);
        // The copy is built under the .new name, then swapped in. The installed name never points
        // at a half-copied file.
        var temp = LauncherFiles.NewPath(layout.LauncherExe);
        File.Copy(processPath, temp, overwrite: true);
        // The copy is marked as a program that can be started.
        FileOps.SetMode(temp, true);
        LauncherFiles.Replace(layout.LauncherExe, temp);
        DesktopIntegration.Install(layout, desktop, options.IconPng, log);
        log.Info($"installed the launcher from {processPath} to {layout.LauncherExe}");
    }

    // Held for as long as this is the brand's one launcher.
    static FileStream TakeLock(InstallLayout layout) =>
        new(Path.Combine(layout.StateDir, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// The name is "valvalix-" plus the first 16 hex characters of the SHA-256 of the root's full
    /// path in UTF-8. One root gives one pipe, and different roots get different pipes.
    /// </summary>
    static string PipeName(InstallLayout layout) =>
        "valvalix-" + Hex.Sha256(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(layout.Root)))[..16];

    static async Task ListenAsync(string pipe, CancellationToken ct, EngineLog log)
    {
        // One server instance at a time (maxInstances 1). Each request is served by a fresh
        // server, then the loop waits for the next.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // A read of zero bytes (the client closed early) still counts as a request below.
                await server.ReadAsync(new byte[1], ct).ConfigureAwait(false);
                // This runs on a pool thread. Handlers must move to the UI thread themselves.
                FrontRequested?.Invoke();
            }
            catch (OperationCanceledException) { return; }
            catch (IOException e)
            {
                // An IOException ends listening for this launcher's life. Later starts find no
                // answer but still exit.
                log.Warn("the launcher can't hear other starts of itself", e);
                return;
            }
        }
    }
}

/// <summary>The launcher replacing its own file: the new one is built beside it, then swapped in; the old one is cleared on the next start.</summary>
public static class LauncherFiles
{
    /// <summary>
    /// Both the .new and .old names sit beside the exe, so the swap renames stay in one folder.
    /// </summary>
    public static string NewPath(string exe) => exe + ".new";

    internal static string OldPath(string exe) => exe + ".old";

    /// <summary>Moves the running file aside (Windows can rename a running program, not overwrite it) and the new one into its name.</summary>
    public static void Replace(string exe, string newPath)
    {
        // On a first install there is no exe yet, and only the new file is moved in.
        if (File.Exists(exe)) FileOps.MoveWithRetry(exe, OldPath(exe));
        FileOps.MoveWithRetry(newPath, exe);
    }
}
