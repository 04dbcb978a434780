using System;
using System.Diagnostics;
using System.IO;
using TallaVik.Antivirus.EndpointProtectionClient;
using TallaVik.Antivirus.WindowsService.Helpers;
using Microsoft.Extensions.Logging;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Stages a trusted copy of the service executable as a helper that restores the product's
/// trust once an installer bundle has run, and removes that helper again afterwards.
/// </summary>
public class ServiceTrustKeeper : IServiceTrustKeeper
{
	/// <summary>
	/// Upper bound on waiting for a running helper before its trust is removed. WaitForExit takes
	/// milliseconds, so one minute becomes 60000.
	/// </summary>
	private static readonly TimeSpan HelperExitTimeout = TimeSpan.FromMinutes(1);

	private readonly IEndpointProtectionClient _client;
	private readonly ILogger<ServiceTrustKeeper> _logger;

	public ServiceTrustKeeper(IEndpointProtectionClient client, ILogger<ServiceTrustKeeper> logger)
	{
		_client = client;
		_logger = logger;
	}

	/// <summary>
	/// Returns false on any SDK refusal or exception. When the SDK later refuses to protect, the
	/// folder and its copy stay in place without protection.
	/// </summary>
	public bool PrepareHelper()
	{
		try
		{
			var sdk = new SdkTrustOperations(_client);

			// Trust left on the folder by a previous run has to go before the folder can be replaced.
			if (!sdk.UnprotectFolder(ServiceTrustHelper.HelperDir))
			{
				_logger.LogWarning("Failed to unprotect the old trust helper folder");
				return false;
			}

			// The folder is recreated from scratch so no file from an earlier helper survives next
			// to the new copy.
			if (Directory.Exists(ServiceTrustHelper.HelperDir))
				Directory.Delete(ServiceTrustHelper.HelperDir, recursive: true);
			Directory.CreateDirectory(ServiceTrustHelper.HelperDir);

			// The helper is a copy of the running service executable. File.Copy without overwrite
			// would throw on an existing file, which the delete above rules out.
			File.Copy(Environment.ProcessPath!, ServiceTrustHelper.HelperExe);

			if (!sdk.ProtectFolder(ServiceTrustHelper.HelperDir) ||
				!sdk.AddTrustedProcess(ServiceTrustHelper.HelperExe))
			{
				_logger.LogWarning("The SDK refused to trust the trust helper");
				return false;
			}

			return true;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to prepare the trust helper");
			return false;
		}
	}

	/// <summary>
	/// The install folder is quoted because Program Files paths contain spaces. True means only
	/// that a process object came back; the helper is not awaited.
	/// </summary>
	public bool StartHelper(int bundlePid)
	{
		try
		{
			var installDir = Path.GetDirectoryName(Environment.ProcessPath!);
			var psi = new ProcessStartInfo
			{
				FileName = ServiceTrustHelper.HelperExe,
				Arguments = $"--restore-trust \"{installDir}\" {bundlePid}",
				UseShellExecute = false,
				CreateNoWindow = true,
			};

			using var process = Process.Start(psi);
			_logger.LogInformation("Trust helper started for the Installer1 bundle {BundlePid}", bundlePid);
			return process != null;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to start the trust helper");
			return false;
		}
	}

	public void CleanUpHelper()
	{
		try
		{
			if (!Directory.Exists(ServiceTrustHelper.HelperDir))
				return;

			var sdk = new SdkTrustOperations(_client);

			// Cleanup goes ahead only while the SDK reports this service process as trusted.
			// Otherwise the folder is left for a later call.
			if (!sdk.IsTrusted(Environment.ProcessId))
				return;

			// The helper must be gone first, because a running executable blocks both the trust
			// removal and the folder deletion.
			WaitForHelperExit();

			// The trust has to be removed before the folder can be deleted.
			if (sdk.RemoveTrustedProcess(ServiceTrustHelper.HelperExe) &&
				sdk.UnprotectFolder(ServiceTrustHelper.HelperDir))
			{
				Directory.Delete(ServiceTrustHelper.HelperDir, recursive: true);
				_logger.LogInformation("Trust helper cleaned up");
			}
			else
				_logger.LogWarning("The SDK refused to undo the trust helper's trust");
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to clean up the trust helper");
		}
	}

	private static void WaitForHelperExit()
	{
		var pid = ServiceTrustHelper.FindProcess(ServiceTrustHelper.HelperExe);
		if (pid == null)
			return;

		try
		{
			using var helper = Process.GetProcessById(pid.Value);
			helper.WaitForExit((int)HelperExitTimeout.TotalMilliseconds);
		}
		catch (ArgumentException)
		{
			// Exited between the scan and the lookup.
		}
	}
}
