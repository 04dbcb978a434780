/*
 * Exposes the ApiBasePath and RegistryPath entries of the application's appSettings, reading
 * ConfigurationManager on every property access; a missing key gives null.
 */
using System.Configuration;

using Microsoft.Extensions.Logging;

namespace TallaVik.Antivirus.Installer1.CustomActions
{
    internal class AppConfig
    {
        private const string ApiBasePathConfigKey = "ApiBasePath";
        private const string RegistryPathConfigKey = "RegistryPath";
        private readonly ILogger<AppConfig> logger;

        internal string ApiBasePath => ConfigurationManager.AppSettings[ApiBasePathConfigKey];

        internal string RegistryPath => ConfigurationManager.AppSettings[RegistryPathConfigKey];
    }
}
