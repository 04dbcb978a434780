/*
 * Reads, writes and deletes string values under AppConfig.RegistryPath across HKLM and HKCU. Reads
 * prefer HKLM, writes go to HKLM unless creating that key throws, and deletes clear both hives.
 * Each public operation catches and logs its exceptions, so callers get null or nothing instead of
 * an error.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TallaVik.Antivirus.Installer1.CustomActions.Helpers
{
    internal class RegistryService
    {
        private readonly ILogger<RegistryService> _logger;
        private readonly AppConfig _config;

        public RegistryService(ILogger<RegistryService> logger, AppConfig config)
        {
            _logger = logger;
            _config = config;
        }

        // Reads from HKLM first, then falls back to HKCU.
        public string ReadValue(string valueName)
        {
            return ReadFromRegistryKey(Registry.LocalMachine, valueName)
                ?? ReadFromRegistryKey(Registry.CurrentUser, valueName);
        }

        public void WriteValue(string valueName, string value)
        {
            try
            {
                using (var registry = GetWritableKey())
                {
                    // Values are stored as strings, matching ReadFromRegistryKey, which casts with
                    // "as string".
                    registry?.SetValue(valueName, value, RegistryValueKind.String);
                    _logger.LogInformation("'" + valueName + "' is saved to Registry");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while writing value '{ValueName}' to Registry", valueName);
            }
        }

        public void DeleteValue(string valueName)
        {
            // Both hives are cleared because WriteValue may have used either, depending on whether
            // HKLM was writable at the time.
            DeleteFromRegistryKey(Registry.LocalMachine, valueName);
            DeleteFromRegistryKey(Registry.CurrentUser, valueName);
        }

        private string ReadFromRegistryKey(RegistryKey registry, string valueName)
        {
            try
            {
                using (var registryKey = registry.OpenSubKey(_config.RegistryPath))
                {
                    // The "as string" cast turns non-string values such as DWORDs into null, and
                    // blank strings are also returned as null. In either case ReadValue goes on to
                    // HKCU.
                    var value = registryKey?.GetValue(valueName) as string;

                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while reading value '{ValueName}' from {registry}", valueName, registry.Name);
                return null;
            }
        }

        private void DeleteFromRegistryKey(RegistryKey registry, string valueName)
        {
            try
            {
                using (var registryKey = registry.OpenSubKey(_config.RegistryPath, writable: true))
                {
                    // Checking first means the info entry is logged only for a value that existed.
                    if (registryKey?.GetValue(valueName) != null)
                    {
                        registryKey.DeleteValue(valueName, throwOnMissingValue: false);
                        _logger.LogInformation("'{ValueName}' deleted from {registry}", valueName, registry.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while deleting value '{ValueName}' from {registry}", valueName, registry.Name);
            }
        }

        // Falls back to HKCU when the HKLM key cannot be created.
        private RegistryKey GetWritableKey()
        {
            try
            {
                return Registry.LocalMachine.CreateSubKey(_config.RegistryPath, writable: true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while creating HKLM registry entry point");
            }

            // This call is outside the try, so an HKCU failure propagates to WriteValue, whose
            // catch logs it.
            return Registry.CurrentUser.CreateSubKey(_config.RegistryPath, writable: true);
        }
    }
}
