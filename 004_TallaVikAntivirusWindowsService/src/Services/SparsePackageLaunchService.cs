using System;
using System.Diagnostics;
using System.Threading.Tasks;
using TallaVik.Antivirus.WindowsService.Helpers;
using Microsoft.Extensions.Logging;

namespace TallaVik.Antivirus.WindowsService.Services;

public class SparsePackageLaunchService : ISparsePackageLaunchService
{
	private const string PackageName = "TallaVik";

	private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(10);

	private readonly ILogger<SparsePackageLaunchService> _logger;

	public SparsePackageLaunchService(ILogger<SparsePackageLaunchService> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Launches the app in the user session via PowerShell Start-Process shell:AppsFolder,
	/// which uses full package activation. The MSIX/sparse package has package identity;
	/// plain Process.Start would launch a path that lacks package context and fails with
	/// 0x80073cf3 when the app tries to call MSIX APIs (e.g. Windows.UI.Xaml.Application.Start).
	/// </summary>
	public async Task LaunchAppViaShellAsync(nint userToken)
	{
		var psPath = PathHelper.GetPowerShellPath();
		const string innerCmd =
			"$pkg = Get-AppxPackage -Name 'TallaVik'; " +
			"$fam = $pkg.PackageFamilyName; " +
			"Start-Process ('shell:AppsFolder\\' + $fam + '!App')";

		// The inner command uses only single quotes, so wrapping it in double quotes keeps it a
		// single -Command argument.
		var psArguments = "-NonInteractive -NoProfile -Command \"" + innerCmd + "\"";
		var cmdLine = "\"" + psPath + "\" " + psArguments;

		var lastError = 0;
		// RunAndWait blocks for up to LaunchTimeout (10 s), so it runs on the thread pool.
		// lastError is only meaningful when ok is false.
		var ok = await Task.Run(() => UserSessionProcessLauncher.RunAndWait(userToken, psPath, cmdLine, LaunchTimeout, out lastError)).ConfigureAwait(false);

		// A failure is logged and nothing more; the caller cannot tell that the app did not start.
		if (!ok)
		{
			_logger.LogError("Failed to start PowerShell for app launch: {Error}", lastError);
			return;
		}

		_logger.LogInformation("App launched via shell activation");
	}
}
