/*
 * Implements two WiX custom-action entry points. InstallMainApp turns the active CustomActionData
 * flags into modes, sets up Serilog and a service container, then uninstalls, installs or does
 * both, running a cleanup uninstall when installation fails. NotifyUninstall builds the same
 * container to notify the app and remove the service SDK. Serilog must be configured before the
 * container is built, and async work is blocked on because each entry point returns its
 * ActionResult synchronously.
 */
using TallaVik.Antivirus.ApiClient;
using TallaVik.Antivirus.Installer1.CustomActions.Extensions;
using TallaVik.Antivirus.Installer1.CustomActions.Enums;
using TallaVik.Antivirus.Installer1.CustomActions.Helpers;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Optional;

using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using WixToolset.Dtf.WindowsInstaller;
using Optional.Async.Extensions;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Partner identifier sent both when registering the device and when starting the
        /// Installer2 installation.
        /// </summary>
        private const string PartnerId = "123";
        private const bool IsStableChannel = true;
        /// <summary>
        /// A CustomActionData entry counts as an active flag only when its value is exactly this
        /// string.
        /// </summary>
        private const string ActiveArgumentValue = "1";
        private const string SilentArgKey = "SILENT";
        private const string InstallArgKey = "INSTALL";
        private const string UpdateArgKey = "UPDATEMODE";
        private const string UninstallArgKey = "UNINSTALL";
        private const string SkipAgreementArgKey = "SKIPAGREEMENT";

        static CustomActions()
        {
            // Runs once before the first entry point is called, so HTTPS requests made later in
            // the process negotiate TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        [CustomAction]
        public static ActionResult InstallMainApp(Session session)
        {
            // Keeps only the keys whose value is "1"; for data such as SILENT=1;UNINSTALL=0 the
            // list is just SILENT.
            var customArgs = session.CustomActionData
                                    .Where(arg => arg.Value == ActiveArgumentValue)
                                    .Select(arg => arg.Key)
                                    .ToList();
            session.Log($"{Constants.WixLogPrefix} {nameof(InstallMainApp)} STARTED args: {string.Join(";", customArgs)}");

            var isVersionUpdate = customArgs.Contains(UpdateArgKey);
            var silentMode = customArgs.Contains(SilentArgKey);
            var isUninstallMode = customArgs.Contains(UninstallArgKey);
            var skipAgreement = customArgs.Contains(SkipAgreementArgKey);
            // Install runs when INSTALL is set or UNINSTALL is absent: no flags means install
            // only, UNINSTALL alone means uninstall only, and both mean uninstall followed by
            // install.
            var isInstallMode = customArgs.Contains(InstallArgKey) || !isUninstallMode;

            // An update returns Success before any logging, container or API work is set up.
            if (isVersionUpdate)
            {
                session.Log($"{Constants.WixLogPrefix} skipped steps. Version Update");
                return ActionResult.Success;
            }

            var result = ActionResult.Success;

            try
            {
                session.SendActionData(InstallerActionType.Preparing);
                if (session.IsInstallationCancelled())
                {
                    session.Log($"{Constants.WixLogPrefix} Installation is cancelled by user during Preparing step");
                    return ActionResult.UserExit;
                }

                session.Log($"{Constants.WixLogPrefix} Initializing Serilog configuration");
                // Must come before the container is built, since the Serilog logging provider
                // added there picks up the static Log.Logger assigned here.
                ConfigureSerilog(session);

                session.Log($"{Constants.WixLogPrefix} Initializing services configuration");
                var services = new ServiceCollection();
                ConfigureCustomServices(services, session);

                // Disposing the provider disposes the singletons it created and, through
                // AddSerilog(dispose: true), flushes the Serilog logger.
                using (var provider = services.BuildServiceProvider())
                {
                    session.Log($"{Constants.WixLogPrefix} Initializing services");
                    var apiClient = provider.GetRequiredService<IAntivirusApiClient>();
                    var idGenerator = provider.GetRequiredService<CustomerIdGenerator>();
                    var uninstaller = provider.GetRequiredService<Uninstaller>();
                    var installer = provider.GetRequiredService<Installer>();
                    var logger = provider.GetRequiredService<ILogger<CustomActions>>();

                    if (isUninstallMode)
                    {
                        // When install mode also runs, this uninstall result is overwritten by the
                        // install result.
                        result = uninstaller.UninstallAsync(isReinstall: false).GetAwaiter().GetResult();
                    }

                    if (isInstallMode)
                    {
                        result = Install(idGenerator, logger, apiClient, silentMode, skipAgreement, uninstaller, installer);

                        logger.LogInformation($"Installer2 installation result: {result}");
                        // A failed install is followed by an uninstall with isReinstall true to
                        // clean up; the cleanup's own result is ignored and the failure is still
                        // returned.
                        if (result != ActionResult.Success)
                        {
                            logger.LogInformation("Cleaning is started");
                            uninstaller.UninstallAsync(isReinstall: true).GetAwaiter().GetResult();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception, including one from container setup or the uninstall, becomes
                // Failure; the inner message is logged as "-" when there is none.
                result = ActionResult.Failure;
                session.Log($"{Constants.WixLogPrefix} Fatal error in installer. Inner Message: {exception.InnerException?.Message ?? "-"}; Message: {exception.Message}; StackTrace: {exception.StackTrace}");
                Log.Logger.Error(exception, "Fatal error in installer");
            }

            return result;
        }

        /// <summary>
        /// Errors are only written to the session log and Success is always returned, so a problem
        /// here never stops the uninstall; the app is notified before the service SDK is
        /// uninstalled.
        /// </summary>
        [CustomAction]
        public static ActionResult NotifyUninstall(Session session)
        {
            session.Log($"{Constants.WixLogPrefix} NotifyUninstall STARTED");

            try
            {
                ConfigureSerilog(session);
                var services = new ServiceCollection();
                ConfigureCustomServices(services, session);

                using (var provider = services.BuildServiceProvider())
                {
                    session.SendActionData(InstallerActionType.ClosingApp);
                    var uninstallNotifier = provider.GetRequiredService<UninstallNotifier>();
                    uninstallNotifier.Notify();

                    session.SendActionData(InstallerActionType.UninstallingSdk);
                    var serviceSdkUninstaller = provider.GetRequiredService<ServiceSdkUninstaller>();
                    serviceSdkUninstaller.Uninstall();
                }
            }
            catch (Exception ex)
            {
                session.Log($"{Constants.WixLogPrefix} NotifyUninstall failed. Message: {ex.Message}");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Registers the device when no customer id existed, removes the EPP SDK, then runs
        /// Installer2, turning an installer exception into Failure so the caller's cleanup path
        /// runs.
        /// </summary>
        private static ActionResult Install(CustomerIdGenerator idGenerator, ILogger<CustomActions> logger, IAntivirusApiClient apiClient, bool silentMode, bool skipAgreement, Uninstaller uninstaller, Installer installer)
        {
            // Read before GetOrCreateCustomerId so the check reflects the state before an id is
            // created; only a run without an existing id registers the device.
            var customerIdExists = idGenerator.HasExistingCustomerId();
            var customerId = idGenerator.GetOrCreateCustomerId();
            logger.LogInformation($"Customer id is generated: {customerId}");

            if (!customerIdExists)
            {
                apiClient.SendRegisterDeviceAsync(customerId, PartnerId, silentMode)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
                
                // The non-short-circuit | gives the same result as ||: terms acceptance is sent
                // unless the install is silent without SKIPAGREEMENT, so silent=true with
                // skip=false sends nothing.
                if (!silentMode | skipAgreement)
                {
                    apiClient.SendTermsAcceptedEventAsync(customerId)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();
                }
            }
            logger.LogInformation($"Configured and ready to install Installer2");

            // UninstallEppSdk yields an Optional value: its success branch runs the Installer2
            // installation, its error branch logs the exception and returns Failure without
            // installing.
            return uninstaller
                .UninstallEppSdk()
                .MatchAsync(
                    async (_) =>
                    {
                        try
                        {
                            logger.LogInformation($"Start Installer2 installation");
                            return await installer.InstallAsync(PartnerId, silentMode, IsStableChannel);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Installer2 installation failed");
                            return ActionResult.Failure;
                        }
                    },
                    err =>
                    {
                        logger.LogError(err, "Error during EPP SDK uninstallation");
                        return Task.FromResult(ActionResult.Failure);
                    })
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>
        /// Replaces the static Log.Logger with one writing every level to the WiX session log, a
        /// file in the common application data folder and the Windows Event Log; a setup failure is
        /// only logged to the session, leaving Log.Logger as it was.
        /// </summary>
        private static void ConfigureSerilog(Session session)
        {
            try
            {
                var baseLogPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TallaVik",
                    "Logs");
                var logPath = Path.Combine(baseLogPath, "tallavik_log.txt");
                // Files roll monthly or on reaching 10485760 bytes (10 MiB), keeping at most five;
                // manageEventSource lets the sink create the TallaVik event source when it is
                // missing.
                Log.Logger = new LoggerConfiguration()
                    .WriteTo
                    .Sink(new WixSessionSink(session), LogEventLevel.Verbose)

                    .WriteTo
                    .File(
                        logPath,
                        LogEventLevel.Verbose,
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10485760,
                        rollingInterval: RollingInterval.Month,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 5)
                    .WriteTo
                    .EventLog(
                        "TallaVik",
                        null,
                        ".",
                        manageEventSource: true,
                        outputTemplate: "{Message}{NewLine}{Exception}")
                    .CreateLogger();
            }
            catch (Exception ex)
            {
                session.Log($"{Constants.WixLogPrefix} Start Serilog configuration failed. Message: {ex.Message}");
            }
        }

        private static void ConfigureCustomServices(IServiceCollection services, Session session)
        {
            services.AddLogging(builder =>
            {
                builder.AddSerilog(dispose: true);
            });

            services.AddSingleton<AppConfig>();
            // RegistryService is built by a factory from its logger and the shared AppConfig
            // singleton.
            services.AddSingleton(sp =>
                new RegistryService(sp.GetRequiredService<ILogger<RegistryService>>(), sp.GetRequiredService<AppConfig>()));
            services.AddSingleton<CustomerIdGenerator>();

            services.AddAntivirusApiClient(sp => sp.GetRequiredService<AppConfig>().ApiBasePath);

            // Registering the session lets services resolved from this container take the current
            // installer Session as a dependency.
            services.AddSingleton(session);

            services.AddSingleton<Installer>();
            services.AddSingleton<Uninstaller>();
            services.AddSingleton<UninstallNotifier>();
            services.AddSingleton<ServiceSdkUninstaller>();
        }
    }

}
