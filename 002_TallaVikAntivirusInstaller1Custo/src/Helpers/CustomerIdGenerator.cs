/*
 * Produces a device-based customer ID and keeps it in the registry through RegistryService.
 * GetOrCreateCustomerId returns any stored non-blank value; otherwise CreateCustomerId gathers a
 * hardware identifier, hashes it with SHA-256 and stores the URL-safe Base64 text. Sources are
 * tried in this order: WMI motherboard serial, WMI BIOS serial, the motherboard serial via a
 * PowerShell process, then MachineGuid, SMBIOS UUID and MAC joined together, and finally a random
 * GUID. Each probe catches and logs its own exceptions and returns null, so the next source is
 * tried.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TallaVik.Antivirus.Installer1.CustomActions.Helpers
{
    internal class CustomerIdGenerator
    {
        /// <summary>
        /// SHA-256 yields exactly 32 bytes, so HashToBase64Url keeps the whole hash. A value above
        /// 32 would make Array.Copy throw.
        /// </summary>
        private const int CustomerIdLength = 32;
        private const string RegistryValueName = "CustomerId";

        // Value names within Win32_BaseBoard / Win32_BIOS result sets.
        private const string ManagedObjectValueName = "SerialNumber";
        private const string CryptographyRegistryKeyPath = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidRegistryValueName = "MachineGuid";

        private readonly ILogger<CustomerIdGenerator> _logger;
        private readonly RegistryService _registryService;
        public CustomerIdGenerator(
            ILogger<CustomerIdGenerator> logger,
            RegistryService registryService)
        {
            _logger = logger;
            _registryService = registryService;
        }

        // A previously generated ID is stable: the same device gets the same ID on every call.
        public string GetOrCreateCustomerId()
        {
            // A stored value wins over any hardware change, so a new motherboard or MAC leaves the
            // ID unchanged until DeleteCustomerId removes it.
            var existingId = _registryService.ReadValue(RegistryValueName);

            if (!string.IsNullOrWhiteSpace(existingId))
            {
                return existingId;
            }

            return CreateCustomerId();
        }

        /// <summary>
        /// Uses the same HKLM-then-HKCU lookup but never creates or writes an ID.
        /// </summary>
        public bool HasExistingCustomerId()
        {
            return !string.IsNullOrWhiteSpace(_registryService.ReadValue(RegistryValueName));
        }

        /// <summary>
        /// Only the hash of the raw identifier is stored and returned; the serial or GUID itself is
        /// never persisted.
        /// </summary>
        private string CreateCustomerId()
        {
            // Prefer the motherboard serial number: it stays unchanged when the system drive is replaced.
            var deviceIdentifier = GetMotherboardSerialUsingCOM()
                          ?? GetMotherboardSerial();

            if (string.IsNullOrWhiteSpace(deviceIdentifier))
            {
                _logger.LogWarning("Failed to get Serial Number");

                // Otherwise combine the registry MachineGuid, the SMBIOS UUID and the MAC address.
                var machineGuid = GetMachineGuidFromRegistry();
                var smbiosUuid = GetSmbiosUuid();
                var macAddress = GetMacAddress();

                // Blank sources are dropped before joining, so a missing UUID gives "guid|mac"
                // rather than an empty segment. The array order is part of the hashed text, so
                // reordering it changes every newly created ID.
                var identifiers = new[] { machineGuid, smbiosUuid, macAddress }
                                  .Where(v => !string.IsNullOrWhiteSpace(v))
                                  .ToArray();

                if (identifiers.Length > 0)
                {
                    deviceIdentifier = string.Join("|", identifiers);
                }
            }

            // With a random GUID the ID is unique but not reproducible; it lasts only as long as
            // the stored registry value.
            if (string.IsNullOrWhiteSpace(deviceIdentifier))
            {
                _logger.LogWarning("Failed to get any constant unique machine identifier");
                deviceIdentifier = Guid.NewGuid().ToString("N");
            }

            // WriteValue logs failures instead of throwing, so the ID is still returned when
            // saving fails, and a later call would compute it again.
            var customerId = HashToBase64Url(deviceIdentifier);
            _registryService.WriteValue(RegistryValueName, customerId);

            return customerId;
        }

        /// <summary>
        /// RegistryService clears both HKLM and HKCU, so the next GetOrCreateCustomerId builds a
        /// fresh ID.
        /// </summary>
        public void DeleteCustomerId()
        {
            _registryService.DeleteValue(RegistryValueName);
        }

        /// <summary>
        /// Line breaks are removed before trimming, so output listing several boards becomes one
        /// concatenated string.
        /// </summary>
        private string GetMotherboardSerial()
        {
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "powershell";
                startInfo.Arguments = "-NoProfile -Command \"(Get-CimInstance Win32_BaseBoard).SerialNumber\"";
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                using (var process = Process.Start(startInfo))
                {
                    // ReadToEnd blocks until the process closes its output, so the 2000 ms wait
                    // afterwards only bounds the final exit.
                    var result = process.StandardOutput.ReadToEnd().Replace("\r", "").Replace("\n", "");

                    process.WaitForExit(2000);

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        var serial = result.Trim();
                        _logger.LogInformation("Found Serial Number using PowerShell: " + serial);
                        return serial;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting Motherboard Serial Number using PowerShell");
            }

            return null;
        }

        /// <summary>
        /// Win32_BaseBoard and Win32_BIOS each sit in their own try, so a WMI failure on the first
        /// still lets the second run. The first non-blank serial from either query wins.
        /// </summary>
        private string GetMotherboardSerialUsingCOM()
        {
            try
            {
                const string serialNumberValue = "SerialNumber";
                const string query = "SELECT SerialNumber, Product FROM Win32_BaseBoard";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (var mo in searcher.Get())
                    {
                        var serial = mo[serialNumberValue]?.ToString().Trim();

                        if (!string.IsNullOrWhiteSpace(serial))
                        {
                            _logger.LogInformation("Found Serial Number using Win32_BaseBoard: " + serial);
                            return serial;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting Motherboard Serial Number using COM Interop");
            }

            try
            {
                const string query = "SELECT SerialNumber, SMBIOSBIOSVersion FROM Win32_BIOS";

                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (var mo in searcher.Get())
                    {
                        var serial = mo[ManagedObjectValueName]?.ToString().Trim();

                        if (!string.IsNullOrWhiteSpace(serial))
                        {
                            _logger.LogInformation("Found Serial Number using Win32_BIOS: " + serial);
                            return serial;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting Motherboard Serial Number using COM Interop");
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-blank UUID among the Win32_ComputerSystemProduct rows.
        /// </summary>
        private string GetSmbiosUuid()
        {
            try
            {
                const string query = "SELECT UUID FROM Win32_ComputerSystemProduct";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (var mo in searcher.Get())
                    {
                        var uuid = mo["UUID"]?.ToString().Trim();

                        if (!string.IsNullOrWhiteSpace(uuid))
                        {
                            _logger.LogInformation("Found UUID using Win32_ComputerSystemProduct: " + uuid);
                            return uuid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting SMBIOS UUID using WMI");
            }

            return null;
        }

        /// <summary>
        /// Reads the 64-bit view and then the 32-bit view, each in a separate try, so an exception
        /// in one still lets the other run. A missing key gives null through the ?. chain.
        /// </summary>
        private string GetMachineGuidFromRegistry()
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var cryptographyKey = baseKey.OpenSubKey(CryptographyRegistryKeyPath))
                {
                    var machineGuid = cryptographyKey?.GetValue(MachineGuidRegistryValueName)?.ToString().Trim();

                    if (!string.IsNullOrWhiteSpace(machineGuid))
                    {
                        _logger.LogInformation("Found Machine Guid (x64): " + machineGuid);
                        return machineGuid;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while reading MachineGuid from registry");
            }

            // Also we check the WOW6432Node in case a 32-bit installer reads the GUID in a 64-bit OS.
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var cryptographyKey = baseKey.OpenSubKey(CryptographyRegistryKeyPath))
                {
                    var machineGuid = cryptographyKey?.GetValue(MachineGuidRegistryValueName)?.ToString().Trim();

                    if (!string.IsNullOrWhiteSpace(machineGuid))
                    {
                        _logger.LogInformation("Found Machine Guid: " + machineGuid);
                        return machineGuid;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while reading MachineGuid from registry");
            }

            return null;
        }

        /// <summary>
        /// Takes the first interface that is up, is not loopback and has a non-empty address. The
        /// choice follows the order the OS lists adapters, so it can change when adapters go up or
        /// down.
        /// </summary>
        private string GetMacAddress()
        {
            try
            {
                var macAddress = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                                 ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(ni => ni.GetPhysicalAddress().ToString())
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

                if (!string.IsNullOrWhiteSpace(macAddress))
                {
                    _logger.LogInformation("Found MAC: " + macAddress);
                    return macAddress;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while getting MAC address");
            }

            return null;
        }

        /// <summary>
        /// Converts to the URL-safe Base64 alphabet without padding. For example, 32 hash bytes
        /// give 44 Base64 characters ending in one '=', which trims to a 43-character ID.
        /// </summary>
        private static string HashToBase64Url(string input)
        {
            using (var sha = SHA256.Create())
            {
                // UTF-8 encoding makes the hash depend only on the identifier's characters, so the
                // same serial always yields the same ID.
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha.ComputeHash(bytes);

                var customerId = new byte[CustomerIdLength];
                Array.Copy(hash, customerId, CustomerIdLength);

                return Convert.ToBase64String(customerId)
                    .Replace('+', '-')
                    .Replace('/', '_')
                    .TrimEnd('=');
            }
        }
    }
}
