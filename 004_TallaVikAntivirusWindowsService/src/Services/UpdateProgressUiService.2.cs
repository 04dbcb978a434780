using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TallaVik.Antivirus.WindowsService.Enums;
using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.Antivirus.WindowsService.Models;
using Microsoft.Extensions.Logging;
using static TallaVik.Antivirus.WindowsService.Methods.Win32Methods;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Drives the setup/update progress window. The viewer executable travels inside the update
/// package it reports on, so the service stages it out of that package (or out of the installed
/// app) into a shared folder and starts it in the user's session.
/// </summary>
public sealed class UpdateProgressUiService : IUpdateProgressUiService
{
	private const string ViewerExeName = "TallaVik.UpdateProgressViewer.exe";
	private const string ViewerFolderName = "UpdateProgressViewer";
	private const string ManifestFileName = "update-progress.json";
	private const string StagingRootFolderName = "TallaVik";
	private const string StagingFolderPrefix = "UpdateUi_";

	private static readonly JsonSerializerOptions ManifestOptions = new()
	{
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>
	/// How long the service waits for the viewer to exit before terminating it and deleting
	/// its staged copy.
	/// </summary>
	private static readonly TimeSpan CleanupWaitLimit = TimeSpan.FromMinutes(25);

	/// <summary>
	/// Shared directory under ProgramData that holds the staged viewer copies.
	/// </summary>
	private static string StagingRoot =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StagingRootFolderName);

	private readonly ILogger<UpdateProgressUiService> _logger;
	/// <summary>
	/// Replaced by ShowAsync and cleared by ScheduleCleanup. While it is null, SetStage and Close
	/// do nothing.
	/// </summary>
	private ProgressSession? _session;

	public UpdateProgressUiService(ILogger<UpdateProgressUiService> logger)
	{
		_logger = logger;
	}

	public async Task ShowAsync(string packagePath, string installDir)
	{
		try
		{
			// The session exists before staging starts, so SetStage and Close calls made while
			// staging runs still reach the events.
			var session = CreateSession();
			_session = session;

			// Every failure is swallowed, so the update never depends on the window.
			await Task.Run(() => StageAndLaunch(session, packagePath, installDir)).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to prepare the update progress window; the update continues without it");
		}
	}

	public void SetStage(UpdateProgressStage stage)
	{
		try
		{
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
			_session?.RequestClose();
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to ask the update progress window to close");
		}
	}

	public void ScheduleCleanup()
	{
		// Taking and clearing the session first turns a second call into a no-op.
		var session = _session;
		_session = null;
		if (session == null)
			return;

		// Cancelling first makes a staging run still in progress discard its folder instead of
		// launching a viewer that nobody closes.
		session.CancelStaging();
		// Fire and forget, because the cleanup can wait up to CleanupWaitLimit (25 min) for the
		// viewer.
		_ = Task.Run(() => CleanupAsync(session));
	}

	/// <summary>
	/// Fresh close and stage events for this update: a handle left signalled by the previous
	/// update would make the new viewer shut down before it ever reported progress.
	/// </summary>
	private static ProgressSession CreateSession()
	{
		var closeEvent = UpdateProgressContract.CreateSharedEvent("Global\\TallaVikUpdateProgressClose");
		closeEvent.Reset();

		var stageEvents = new Dictionary<UpdateProgressStage, EventWaitHandle>();
		foreach (var stage in Enum.GetValues<UpdateProgressStage>())
		{
			var stageEvent = UpdateProgressContract.CreateSharedEvent(stage);
			stageEvent.Reset();
			stageEvents[stage] = stageEvent;
		}

		return new ProgressSession(closeEvent, stageEvents);
	}

	private void StageAndLaunch(ProgressSession session, string packagePath, string installDir)
	{
		// One folder per update. GUID format "N" gives 32 hex digits without dashes.
		var stagingDir = Path.Combine(StagingRoot, StagingFolderPrefix + Guid.NewGuid().ToString("N"));

		try
		{
			// The sweep runs before this update's folder exists, so it cannot match it. Folders it
			// cannot delete are only logged at Debug level.
			SweepStaleStagingFolders();

			// The install folder is used only when the package yields no viewer. Files from the
			// failed package attempt may remain, and the fallback overwrites them.
			if (!TryStageFromPackage(packagePath, stagingDir) && !TryStageFromInstallDir(installDir, stagingDir))
			{
				_logger.LogInformation("No update progress window available; the update continues without it");
				DeleteDirectory(stagingDir);
				return;
			}

			// Cleanup was scheduled while staging ran, so the window is no longer wanted.
			if (session.IsStagingCancelled)
			{
				DeleteDirectory(stagingDir);
				return;
			}

			// StagingDir is set before launching, so cleanup deletes the folder even when the
			// launch fails.
			session.StagingDir = stagingDir;
			LaunchViewer(session, stagingDir);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to start the update progress window; the update continues without it");
			DeleteDirectory(stagingDir);
		}
	}

	/// <summary>
	/// Pulls the viewer and its manifest out of the update package.
	/// </summary>
	private bool TryStageFromPackage(string packagePath, string stagingDir)
	{
		try
		{
			if (!File.Exists(packagePath))
				return false;

			using var package = ZipFile.OpenRead(packagePath);
			var content = ReadManifest(package);
			if (content.Count == 0)
				return false;

			foreach (var entry in package.Entries)
			{
				// An empty Name marks a directory entry, which has nothing to extract.
				if (string.IsNullOrEmpty(entry.Name))
					continue;

				// Only entries under a manifest Source are extracted; the rest of the package is
				// ignored.
				var relative = MapStagedPath(entry.FullName.Replace('/', Path.DirectorySeparatorChar), content);
				if (relative == null)
					continue;

				// Entries with "..\" segments could otherwise write outside the staging folder.
				if (!TryResolveStagedDestination(stagingDir, relative, out var destination))
				{
					_logger.LogWarning("Skipped package entry pointing outside the staging folder: {Entry}", entry.FullName);
					continue;
				}

				Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
				entry.ExtractToFile(destination, overwrite: true);
			}

			// Staging counts as successful only when the viewer executable sits at the staging
			// root, not merely when some files were written.
			return HasViewer(stagingDir);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to take the update progress window out of the update package");
			return false;
		}
	}

	/// <summary>
	/// Falls back to the installed app's copy of the viewer when the package yields none.
	/// </summary>
	private bool TryStageFromInstallDir(string? installDir, string stagingDir)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir!))
				return false;

			var content = ReadManifestFile(Path.Combine(installDir!, ViewerFolderName, ManifestFileName));
			if (content.Count == 0)
				return false;

			foreach (var group in content)
			{
				if (!TryResolveWithin(installDir!, group.Source, out var source) ||
					!TryResolveWithin(stagingDir, group.Target, out var destination))
				{
					_logger.LogWarning("Skipped progress window manifest entry pointing outside its folder: {Source} -> {Target}", group.Source, group.Target);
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

	private static string Normalise(string path)
	{
		return path.Replace('/', Path.DirectorySeparatorChar);
	}

	private static string? MapStagedPath(string entryPath, List<StagedContentEntry> content)
	{
		foreach (var entry in content)
		{
			// The first matching manifest entry wins, so entry order matters. With Source
			// "UpdateProgressViewer" and Target "", "UpdateProgressViewer\bin\a.dll" maps to
			// "bin\a.dll".
			if (entryPath.Equals(entry.Source, StringComparison.OrdinalIgnoreCase))
				return entry.Target;

			// The appended separator stops Source "Viewer" from matching "ViewerOld\x".
			var prefix = entry.Source + Path.DirectorySeparatorChar;
			if (entryPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				return Path.Combine(entry.Target, entryPath[prefix.Length..]);
		}

		return null;
	}

	private List<StagedContentEntry> ReadManifest(ZipArchive package)
	{
		// Zip entry names use '/', so the lookup is built with it rather than with Path.Combine.
		var manifestEntry = package.GetEntry(ViewerFolderName + "/" + ManifestFileName);
		if (manifestEntry == null)
		{
			_logger.LogInformation("Update package carries no progress window manifest");
			return new List<StagedContentEntry>();
		}

		using var stream = manifestEntry.Open();
		using var reader = new StreamReader(stream);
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
			// Entries with a blank Source are dropped. Unreadable JSON yields an empty list, which
			// callers treat as no window.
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

	/// <summary>
	/// Resolves a staged path against the staging folder and refuses anything that climbs out
	/// of it. Both the comparison and the resolution normalise the same way, so "..\" segments
	/// cannot walk past the check.
	/// </summary>
	private static bool TryResolveStagedDestination(string stagingDir, string relativePath, out string destination)
	{
		// Because of the trailing separator, the staging folder itself and sibling names such as
		// "UpdateUi_<id>X" are refused.
		var base_ = Path.GetFullPath(stagingDir) + Path.DirectorySeparatorChar;
		destination = Path.GetFullPath(Path.Combine(stagingDir, relativePath));
		return destination.StartsWith(base_, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Resolves a manifest path against its base folder; the result has to be the folder itself
	/// or lie inside it.
	/// </summary>
	private static bool TryResolveWithin(string baseDir, string relativePath, out string resolved)
	{
		// Unlike the staging check, the folder itself is accepted here, so Target "" copies a
		// whole source directory into the staging root.
		var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
		// A rooted relativePath makes Combine discard the root. The containment test then rejects
		// the result.
		resolved = Path.GetFullPath(Path.Combine(root, relativePath ?? string.Empty));
		return resolved.Equals(root, StringComparison.OrdinalIgnoreCase) ||
			resolved.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	}

	private static void CopyStagedContent(string source, string destination)
	{
		if (File.Exists(source))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			File.Copy(source, destination, overwrite: true);
			return;
		}

		if (!Directory.Exists(source))
			return;

		// Recursive copy that overwrites existing files. A source that is neither a file nor a
		// directory copies nothing.
		Directory.CreateDirectory(destination);
		foreach (var file in Directory.GetFiles(source))
			File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);

		foreach (var subdirectory in Directory.GetDirectories(source))
			CopyStagedContent(subdirectory, Path.Combine(destination, Path.GetFileName(subdirectory)));
	}

	private static bool HasViewer(string stagingDir) =>
		File.Exists(Path.Combine(stagingDir, ViewerExeName));

	private void LaunchViewer(ProgressSession session, string stagingDir)
	{
		// With no signed-in user there is no window. This is logged as information, not as a
		// failure.
		if (!ActiveUserSession.TryGetUserToken(out var userToken, out var tokenError))
		{
			_logger.LogInformation("No interactive session to show the update progress window (error {Error})", tokenError);
			return;
		}

		try
		{
			var viewerPath = Path.Combine(stagingDir, ViewerExeName);
			var cmdLine = "\"" + viewerPath + "\"";
			if (!UserSessionProcessLauncher.Start(userToken, viewerPath, cmdLine, stagingDir, out var pid, out var startError))
			{
				_logger.LogWarning("Failed to start the update progress window (error {Error})", startError);
				return;
			}

			// The pid lets cleanup wait for the viewer. When the launch fails it stays 0, and
			// cleanup then deletes the folder at once.
			session.ViewerProcessId = pid;
			_logger.LogInformation("Update progress window started (pid {Pid}) from {StagingDir}", pid, stagingDir);
		}
		finally
		{
			// The token is released on every path, including a failed launch.
			ActiveUserSession.ReleaseToken(userToken);
		}
	}

	/// <summary>
	/// Waits for the viewer to exit, then deletes its staging folder.
	/// </summary>
	private async Task CleanupAsync(ProgressSession session)
	{
		try
		{
			await WaitForViewerExitAsync(session.ViewerProcessId).ConfigureAwait(false);
			DeleteDirectory(session.StagingDir);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to clean up after the update progress window");
		}
		finally
		{
			// The events are disposed only after the wait, so the viewer can see a close signal
			// until it exits or is killed.
			session.Dispose();
		}
	}

	private async Task WaitForViewerExitAsync(int viewerProcessId)
	{
		// Zero or less means no viewer was started.
		if (viewerProcessId <= 0)
			return;

		try
		{
			using var viewer = Process.GetProcessById(viewerProcessId);
			using var timeout = new CancellationTokenSource(CleanupWaitLimit);
			await viewer.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
		}
		catch (ArgumentException)
		{
			// Already gone.
		}
		catch (OperationCanceledException)
		{
			// After the 25-minute limit the viewer is killed so its staging folder can be deleted.
			_logger.LogWarning("Update progress window outlived its own lifetime limit; terminating pid {Pid}", viewerProcessId);
			TerminateViewer(viewerProcessId);
		}
	}

	private void TerminateViewer(int viewerProcessId)
	{
		try
		{
			using var viewer = Process.GetProcessById(viewerProcessId);
			// The viewer may exit between the timeout and this lookup.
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

	/// <summary>
	/// Deletes staging folders a previous update left behind.
	/// </summary>
	private void SweepStaleStagingFolders()
	{
		try
		{
			if (!Directory.Exists(StagingRoot))
				return;

			// Only folders with the UpdateUi_ prefix are touched; anything else in the shared
			// ProgramData folder is left alone.
			foreach (var directory in Directory.GetDirectories(StagingRoot, StagingFolderPrefix + "*"))
				DeleteDirectory(directory);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to sweep stale update progress window folders");
		}
	}

	private void DeleteDirectory(string directory)
	{
		try
		{
			// An empty path (StagingDir never set) is skipped. A failed delete is logged at Debug
			// level, and the next update's sweep tries again.
			if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
				Directory.Delete(directory, recursive: true);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Failed to delete {Directory}", directory);
		}
	}
}
