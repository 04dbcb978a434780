using System.Diagnostics;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// The trust helper: a copy of the service executable that the SDK trusts, started with
    /// --restore-trust while an Installer1 bundle replaces the service's own folder.
    /// </summary>
    public static class ServiceTrustHelper
    {
        /// <summary>
        /// A folder of its own under ProgramData, so the bundle leaves it alone.
        /// </summary>
        public static string HelperDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TallaVik", "TrustHelper");

        public static string HelperExe => Path.Combine(HelperDir, Path.GetFileName(Environment.ProcessPath!));

        /// <summary>
        /// The pid of the running process whose image is <paramref name="exePath"/>, or null when
        /// none runs.
        /// </summary>
        public static int? FindProcess(string exePath)
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        if (string.Equals(process.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase))
                            return process.Id;
                    }
                    catch (Exception)
                    {
                        // Exited meanwhile, or not readable: not the helper.
                    }
                }

                return null;
            }
            finally
            {
                foreach (var process in processes)
                    process.Dispose();
            }
        }

        /// <summary>
        /// The helper's run, <c>--restore-trust "installDir" bundlePid</c>: waits for the bundle to
        /// end, then protects the install folder again and lists the service executable in it as
        /// a trusted process. Returns the exit code: 0 on success, 1 otherwise.
        /// </summary>
        public static int RestoreTrust(string[] args)
        {
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddEventLog());
            var logger = loggerFactory.CreateLogger(typeof(ServiceTrustHelper));
            if (args.Length != 3 || !int.TryParse(args[2], out var bundlePid))
            {
                logger.LogError("Usage: --restore-trust \"<installDir>\" <bundlePid>");
                return 1;
            }

            var installDir = args[1];
            try
            {
                WaitForExit(bundlePid);

                using var client = new EndpointProtectionClient.EndpointProtectionClient(
                    loggerFactory.CreateLogger<EndpointProtectionClient.EndpointProtectionClient>());
                if (!client.CheckConnection())
                {
                    logger.LogError("The SDK is not reachable; the trust of {InstallDir} is not restored", installDir);
                    return 1;
                }

                var sdk = new SdkTrustOperations(client);
                var serviceExe = Path.Combine(installDir, Path.GetFileName(Environment.ProcessPath!));
                if (sdk.ProtectFolder(installDir) && sdk.AddTrustedProcess(serviceExe))
                {
                    logger.LogInformation("Trust of {InstallDir} restored", installDir);
                    return 0;
                }

                logger.LogError("The SDK refused to restore the trust of {InstallDir}", installDir);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to restore the trust of {InstallDir}", installDir);
            }

            return 1;
        }

        private static void WaitForExit(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.WaitForExit();
            }
            catch (ArgumentException)
            {
                // Already ended.
            }
        }
    }
}
