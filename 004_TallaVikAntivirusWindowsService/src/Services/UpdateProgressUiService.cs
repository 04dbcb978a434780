/*
 * Prepares, shows and tears down an update progress viewer process on behalf of the service,
 * keeping the current session in one field shared by all public methods. ShowAsync creates a
 * session of shared named events and stores it. On a worker thread it sweeps old staging folders,
 * copies the viewer into a fresh folder under ProgramData (first from the update package through
 * its manifest, otherwise from the installed folder) and starts it with the given user token.
 * SetStage and Close only set events on the stored session. ScheduleCleanup detaches the session,
 * cancels staging, and in the background waits for the viewer to exit, or kills it after a limit,
 * before deleting its folder and disposing the session.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using TallaVik.Antivirus.WindowsService.Enums;
using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Implementation of <see cref="IUpdateProgressUiService"/>.
///
/// Owns the update progress window from this service's side: reading the
/// viewer out of the update package (driven by the package's own manifest),
/// staging it in a service-owned folder, launching it in the user's session,
/// signalling stages, and cleaning up afterwards.
/// </summary>
public sealed class UpdateProgressUiService : IUpdateProgressUiService
{
    /// <summary>
    /// The viewer's file name; without its extension it is the process name FindOpenWindows
    /// searches for, and its presence in a staging folder is what decides whether staging
    /// succeeded.
    /// </summary>
    private const string ViewerExeName = "TallaVik.UpdateProgressViewer.exe";
    private const string ViewerFolderName = "UpdateProgressViewer";
    /// <summary>
    /// Looked for at UpdateProgressViewer/update-progress.json, both inside the package and under
    /// the install folder.
    /// </summary>
    private const string ManifestFileName = "update-progress.json";
    private const string StagingRootFolderName = "TallaVik";
    /// <summary>
    /// Each update stages into StagingRoot\UpdateUi_ followed by a 32-digit hex GUID; the sweep
    /// deletes any top-level folder with this prefix.
    /// </summary>
    private const string StagingFolderPrefix = "UpdateUi_";

    private readonly ILogger<UpdateProgressUiService> _logger;
    /// <summary>
    /// Set by ShowAsync, read by SetStage and Close, detached by ScheduleCleanup; while it is null,
    /// SetStage and Close do nothing.
    /// </summary>
    private ProgressSession? _session;

    /// <summary>
    /// Case-insensitive, so the manifest may spell the property as stagedContent or StagedContent.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions =
        new() { PropertyNameCaseInsensitive = true };

    /// Ceiling for how long we wait for the viewer to exit before terminating
    /// it so its staging folder can be deleted.
    private static readonly TimeSpan CleanupWaitLimit = TimeSpan.FromMinutes(25);

    /// Root under which the per-update staging folders live. ProgramData, not
    /// Temp, so the interactive user's viewer process can still read it.
    private static string StagingRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        StagingRootFolderName);

    public UpdateProgressUiService(ILogger<UpdateProgressUiService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The session is stored before staging starts, so stages signalled while the viewer is still
    /// being copied are already set on the shared events. The catch here mainly covers
    /// CreateSession, since StageAndLaunch catches its own errors.
    /// </summary>
    public async Task ShowAsync(string packagePath, string installDir, nint userToken)
    {
        try
        {
            var session = CreateSession();
            _session = session;

            await Task.Run(() => StageAndLaunch(session, packagePath, installDir, userToken)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cosmetic: the update proceeds without a window.
            _logger.LogWarning(ex, "Failed to prepare the update progress window; the update continues without it");
        }
    }

    public void SetStage(UpdateProgressStage stage)
    {
        try
        {
            // A stage that has no event in the session's dictionary is ignored.
            _session?.SignalStage(stage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report update stage {Stage}", stage);
        }
    }

    public void Close()
    {
        try
        {
            // Only sets the close event; waiting for the viewer and deleting its folder happen in
            // ScheduleCleanup.
            _session?.RequestClose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to ask the update progress window to close");
        }
    }

    /// <summary>
    /// One entry per Windows session: processes are grouped by session id and the first id in each
    /// group is kept, so viewers in sessions 1, 1 and 2 give two pairs. ToList runs before the
    /// finally block disposes the Process objects.
    /// </summary>
    public IReadOnlyList<(int ProcessId, int SessionId)> FindOpenWindows()
    {
        var viewers = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ViewerExeName));
        try
        {
            return viewers
                .GroupBy(viewer => viewer.SessionId)
                .Select(session => (session.First().Id, session.Key))
                .ToList();
        }
        finally
        {
            foreach (var viewer in viewers)
                viewer.Dispose();
        }
    }

    /// <summary>
    /// The field is cleared before anything else, so a second call, or SetStage and Close
    /// afterwards, find no session and do nothing.
    /// </summary>
    public void ScheduleCleanup()
    {
        var session = _session;
        _session = null;
        if (session == null)
            return;

        // Any staging work still in flight must stand down now, or it would
        // put the folder back after we have started deleting it.
        session.CancelStaging();

        // Not awaited; CleanupAsync catches its own errors and always disposes the session.
        _ = Task.Run(() => CleanupAsync(session));
    }

    private static ProgressSession CreateSession()
    {
        // A fixed Global name lets processes in other sessions open the same event; it is reset
        // because a named event of that name may already exist in a signalled state.
        var closeEvent = UpdateProgressContract.CreateSharedEvent("Global\\TallaVikUpdateProgressClose");
        closeEvent.Reset();

        var stageEvents = new Dictionary<UpdateProgressStage, EventWaitHandle>();
        // One event per enum value, each reset so no stage starts out signalled.
        foreach (var stage in Enum.GetValues<UpdateProgressStage>())
        {
            var stageEvent = UpdateProgressContract.CreateSharedEvent(stage);
            stageEvent.Reset();
            stageEvents[stage] = stageEvent;
        }

        return new ProgressSession(closeEvent, stageEvents);
    }

    /// Runs on a worker thread.
    private void StageAndLaunch(ProgressSession session, string packagePath, string installDir, nint userToken)
    {
        // The folder name is chosen before the try so the catch can delete whatever was partly
        // staged.
        var stagingDir = Path.Combine(StagingRoot, $"{StagingFolderPrefix}{Guid.NewGuid():N}");

        try
        {
            // Deletes every UpdateUi_ folder, including ones whose cleanup failed in an earlier
            // update; this update's folder does not exist yet.
            SweepStaleStagingFolders();

            // The installed folder is tried only when package staging fails; both write into the
            // same folder, so files from a failed package attempt stay and may be overwritten by
            // the fallback.
            if (!TryStageFromPackage(packagePath, stagingDir) && !TryStageFromInstallDir(installDir, stagingDir))
            {
                _logger.LogInformation("No update progress window available; the update continues without it");
                DeleteDirectory(stagingDir);
                return;
            }

            // ScheduleCleanup may have run during the copy; the session is then already detached,
            // so launching now would leave a viewer and folder that no cleanup would touch.
            if (session.IsStagingCancelled)
            {
                DeleteDirectory(stagingDir);
                return;
            }

            // Recorded only on this path; CleanupAsync deletes the folder named here, and a null
            // value makes that delete do nothing.
            session.StagingDir = stagingDir;
            // If the launch fails, ViewerProcessId stays 0 and cleanup deletes the folder without
            // waiting.
            LaunchViewer(session, stagingDir, userToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start the update progress window; the update continues without it");
            DeleteDirectory(stagingDir);
        }
    }

    /// Extracts the files the manifest names out of the update package.
    private bool TryStageFromPackage(string packagePath, string stagingDir)
    {
        try
        {
            if (!File.Exists(packagePath))
                return false;

            using var package = ZipFile.OpenRead(packagePath);

            var content = ReadManifest(package);
            // An empty list stands for a missing manifest, unreadable JSON or entries whose Source
            // is blank.
            if (content.Count == 0)
                return false;

            foreach (var entry in package.Entries)
            {
                // An empty Name marks a directory entry; directories are created from file paths
                // below instead.
                if (string.IsNullOrEmpty(entry.Name))
                    continue;

                // Zip names use '/', and manifest paths are normalised the same way, so the two
                // compare like with like.
                var entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                var relative = MapStagedPath(entryPath, content);
                if (relative == null)
                    continue;

                // Rejects entries or targets whose ".." or rooted parts would resolve outside the
                // staging folder.
                if (!TryResolveStagedDestination(stagingDir, relative, out var destination))
                {
                    _logger.LogWarning("Skipped package entry pointing outside the staging folder: {Entry}", entry.FullName);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }

            // Success means the viewer executable landed in the folder, not that every manifest
            // item was found.
            return HasViewer(stagingDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to take the update progress window out of the update package");
            return false;
        }
    }

    /// Fallback: stages the viewer from the installed app, using the manifest
    /// in its viewer folder.
    private bool TryStageFromInstallDir(string installDir, string stagingDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
                return false;

            var manifestPath = Path.Combine(installDir, ViewerFolderName, ManifestFileName);
            var content = ReadManifestFile(manifestPath);
            if (content.Count == 0)
                return false;

            foreach (var entry in content)
            {
                // Each side is resolved to a full path and must stay within its own folder; for
                // example Source "..\x" resolves above installDir and is skipped.
                var source = Path.GetFullPath(Path.Combine(installDir, entry.Source));
                var destination = Path.GetFullPath(Path.Combine(stagingDir, entry.Target));
                if (!IsSameOrUnder(installDir, source) || !IsSameOrUnder(stagingDir, destination))
                {
                    _logger.LogWarning("Skipped manifest entry pointing outside its folder: {Source} -> {Target}", entry.Source, entry.Target);
                    continue;
                }

                CopyStagedContent(source, destination);
            }

            return HasViewer(stagingDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to take the update progress window out of the installed app");
            return false;
        }
    }

    /// <summary>
    /// Lets manifest paths be written with '/'.
    /// </summary>
    private static string Normalise(string path) => path.Replace('/', Path.DirectorySeparatorChar);

    /// Maps a file inside the package to its staged location, or null if the
    /// manifest does not claim it. Entries match exactly or as a directory
    /// prefix, never loosely: a manifest entry must not pull in a sibling of
    /// what it names.
    private static string? MapStagedPath(string entryPath, List<StagedContentEntry> content)
    {
        // The first matching entry wins. With Source "UpdateProgressViewer" and Target ".",
        // "UpdateProgressViewer\bin\a.dll" maps to ".\bin\a.dll", while
        // "UpdateProgressViewerOld\a.dll" does not match, because the prefix includes the
        // separator.
        foreach (var entry in content)
        {
            if (entryPath.Equals(entry.Source, StringComparison.OrdinalIgnoreCase))
                return entry.Target;

            var prefix = entry.Source + Path.DirectorySeparatorChar;
            if (entryPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(entry.Target, entryPath[prefix.Length..]);
        }

        return null;
    }

    private List<StagedContentEntry> ReadManifest(ZipArchive package)
    {
        // Zip entry names use '/', so the lookup is built with '/' rather than Path.Combine.
        var manifestEntry = package.GetEntry($"{ViewerFolderName}/{ManifestFileName}");
        if (manifestEntry == null)
        {
            _logger.LogInformation("Update package carries no progress window manifest");
            return new List<StagedContentEntry>();
        }

        using var stream = manifestEntry.Open();
        using var reader = new StreamReader(stream);
        // ParseManifest turns malformed JSON into an empty list rather than an exception.
        return ParseManifest(reader.ReadToEnd());
    }

    private List<StagedContentEntry> ReadManifestFile(string path)
    {
        if (!File.Exists(path))
            return new List<StagedContentEntry>();

        return ParseManifest(File.ReadAllText(path));
    }

    private List<StagedContentEntry> ParseManifest(string payload)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<ProgressWindowManifest>(payload, ManifestOptions);
            // A JSON payload of null yields an empty list; entries with a blank Source are dropped
            // and both paths are normalised.
            return manifest?.StagedContent
                       .Where(entry => !string.IsNullOrWhiteSpace(entry.Source))
                       .Select(entry => new StagedContentEntry
                       {
                           Source = Normalise(entry.Source),
                           Target = Normalise(entry.Target),
                       })
                       .ToList()
                   ?? new List<StagedContentEntry>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read the progress window manifest");
            return new List<StagedContentEntry>();
        }
    }

    /// The one rule staging paths are checked against: a relative path never
    /// escapes its staging folder.
    private static bool TryResolveStagedDestination(string stagingDir, string relativePath, out string destination)
    {
        // The trailing separator means the destination must lie strictly inside: "..\evil.exe"
        // resolves beside the folder and fails, and a sibling such as UpdateUi_abc2 does not pass
        // for UpdateUi_abc.
        var root = Path.GetFullPath(stagingDir) + Path.DirectorySeparatorChar;
        destination = Path.GetFullPath(Path.Combine(stagingDir, relativePath));
        return destination.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// True when a full path is the given folder itself or lies beneath it.
    private static bool IsSameOrUnder(string folder, string fullPath)
    {
        // Trimming makes a root given with or without a trailing backslash compare the same; the
        // separator check stops "C:\App2" from counting as under "C:\App". Callers pass fullPath
        // already resolved with GetFullPath.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// Manifest source/target pairs carry no file-vs-directory marker, so the
    /// source is resolved as whichever of the two it actually is.
    private static void CopyStagedContent(string source, string destination)
    {
        // When the source is a file, it is copied; when it is a directory, it is copied
        // recursively; when it is neither, nothing is copied.
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, overwrite: true);
            return;
        }

        if (!Directory.Exists(source))
            return;

        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var subdirectory in Directory.GetDirectories(source))
        {
            CopyStagedContent(subdirectory, Path.Combine(destination, Path.GetFileName(subdirectory)));
        }
    }

    private static bool HasViewer(string stagingDir) =>
        File.Exists(Path.Combine(stagingDir, ViewerExeName));

    private void LaunchViewer(ProgressSession session, string stagingDir, nint userToken)
    {
        var viewerExe = Path.Combine(stagingDir, ViewerExeName);
        // Quoted so a path containing spaces stays one argument.
        var commandLine = "\"" + viewerExe + "\"";

        // Starts the viewer with the caller's user token and the staging folder as working
        // directory; on failure only the returned error is logged.
        if (!UserSessionProcessLauncher.Start(userToken, viewerExe, commandLine, stagingDir,
                out var processId, out var error))
        {
            _logger.LogWarning("Failed to start the update progress window (error {Error})", error);
            return;
        }

        session.ViewerProcessId = processId;
        _logger.LogInformation("Update progress window started (pid {Pid}) from {StagingDir}", processId, stagingDir);
    }

    private async Task CleanupAsync(ProgressSession session)
    {
        try
        {
            // Deletion waits for the viewer because files the running viewer still has in use
            // would block removing the folder.
            await WaitForViewerExitAsync(session.ViewerProcessId).ConfigureAwait(false);
            DeleteDirectory(session.StagingDir);
        }
        catch (Exception ex)
        {
            // Staging folders are swept again on the next update.
            _logger.LogWarning(ex, "Failed to clean up after the update progress window");
        }
        finally
        {
            // Releases this side's event handles only after the viewer has exited, been
            // terminated, or cleanup failed.
            session.Dispose();
        }
    }

    private async Task WaitForViewerExitAsync(int viewerProcessId)
    {
        // 0 means the viewer was never started.
        if (viewerProcessId <= 0)
            return;

        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // treated as the viewer having already exited.
            using var viewer = Process.GetProcessById(viewerProcessId);
            // The token cancels the wait after CleanupWaitLimit (25 minutes), which sends control
            // to the termination branch below.
            using var timeout = new CancellationTokenSource(CleanupWaitLimit);
            await viewer.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
        catch (OperationCanceledException)
        {
            // The viewer did not exit within the bounded wait. Terminating it
            // releases its staging folder so the folder can be deleted.
            _logger.LogWarning("Update progress window outlived its own lifetime limit; terminating pid {Pid}", viewerProcessId);
            TerminateViewer(viewerProcessId);
        }
    }

    private void TerminateViewer(int viewerProcessId)
    {
        try
        {
            using var viewer = Process.GetProcessById(viewerProcessId);
            // Re-checked because the viewer may have exited between the timeout and this lookup.
            if (!viewer.HasExited)
            {
                viewer.Kill();
                // Kill only starts the termination; the folder is free once the process has ended.
                viewer.WaitForExit();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to terminate the update progress window");
        }
    }

    private void SweepStaleStagingFolders()
    {
        try
        {
            if (!Directory.Exists(StagingRoot))
                return;

            // Only top-level folders matching UpdateUi_* are removed; other content under the root
            // is left alone.
            foreach (var directory in Directory.GetDirectories(StagingRoot, $"{StagingFolderPrefix}*"))
            {
                DeleteDirectory(directory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to sweep stale update progress window folders");
        }
    }

    private void DeleteDirectory(string? directory)
    {
        try
        {
            // Null or missing folders are skipped, and failures are logged at debug level only; a
            // folder that could not be deleted is removed by the next sweep.
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete {Directory}", directory);
        }
    }
}
