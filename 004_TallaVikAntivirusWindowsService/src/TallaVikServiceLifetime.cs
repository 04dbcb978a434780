using System.ServiceProcess;
using TallaVik.Antivirus.WindowsService.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TallaVik.Antivirus.WindowsService;

public class TallaVikServiceLifetime : WindowsServiceLifetime
{
    private readonly IAppUpdateService _appUpdateService;
    private readonly ISdkManagementService _sdkManagementService;
    private readonly ILogger<TallaVikServiceLifetime> _logger;
    /// <summary>
    /// Windows only accepts user-defined service control codes from 128 to 255.
    /// </summary>
    private const int UninstallStartingCommand = 128;
    private const int UninstallSdkCommand = 129;
    /// <summary>
    /// The Global\ prefix makes the event visible across sessions, so the session-0 service and the
    /// installer see the same one.
    /// </summary>
    private const string UninstallSuccessEventName = @"Global\TallaVikSdkUninstallSuccess";
    private const string UninstallErrorEventName = @"Global\TallaVikSdkUninstallError";

    public TallaVikServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        IAppUpdateService appUpdate,
        ISdkManagementService sdkManagement,
        ILogger<TallaVikServiceLifetime> logger)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _appUpdateService = appUpdate;
        _sdkManagementService = sdkManagement;
        _logger = logger;
        // Session logons reach OnSessionChange only when this is set before the service starts.
        CanHandleSessionChangeEvent = true;
    }

    /// <summary>
    /// A user signing in gets the app registration checked and repaired in the new session.
    /// </summary>
    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        if (changeDescription.Reason == SessionChangeReason.SessionLogon)
        {
            // Runs in the background so the control handler returns at once; the repair logs its
            // own failures.
            Task.Run(() => _appUpdateService.RepairRegistrationAsync(changeDescription.SessionId));
        }

        base.OnSessionChange(changeDescription);
    }

    protected override void OnCustomCommand(int command)
    {
        if (command == UninstallStartingCommand)
        {
            _appUpdateService.StopForUninstall();
        }

        if (command == UninstallSdkCommand)
        {
            // Runs in the background so the control handler returns at once; the installer learns
            // the outcome only through the named events.
            Task.Run(async () =>
            {
                bool isSuccess = await _sdkManagementService.UninstallSdkAsync();
                SendSdkUninstallResult(isSuccess);
            });
        }

        base.OnCustomCommand(command);
    }

    /// <summary>
    /// Signals the MSI custom action (waiting on an event) with the SDK uninstall result.
    /// </summary>
    private void SendSdkUninstallResult(bool isSuccess)
    {
        try
        {
            string eventName = isSuccess ? UninstallSuccessEventName : UninstallErrorEventName;

            // If the installer has not created the event, nothing is signalled and nothing is
            // logged.
            if (EventWaitHandle.TryOpenExisting(eventName, out EventWaitHandle? handle))
            {
                handle.Set();
                // Closing this handle leaves the event set for the installer's own handle.
                handle.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send the SDK uninstall result to the MSI");
        }
    }
}
