using TallaVik.WindowsServiceApi;

namespace TallaVik.Antivirus.WindowsService.Services
{
    /// <summary>
    /// Service interface for SDK operations including license management
    /// and component control (firewall, realtime protection, NetProtection).
    /// </summary>
    public interface ISdkManagementService
    {
        /// <summary>
        /// Activates firewall component.
        /// </summary>
        /// <returns>True if firewall was successfully activated, false otherwise</returns>
        bool ActivateFirewall();

        /// <summary>
        /// Activates realtime protection component.
        /// </summary>
        /// <returns>True if realtime protection was successfully activated, false otherwise</returns>
        bool ActivateRealtimeProtection();

        /// <summary>
        /// Activates NetProtection component.
        /// </summary>
        /// <returns>True if NetProtection was successfully activated, false otherwise</returns>
        bool ActivateNetProtection();

        /// <summary>
        /// Counterparts of the three Activate methods above, with the same result: true on success,
        /// false otherwise.
        /// </summary>
        bool DeactivateFirewall();
        bool DeactivateRealtimeProtection();
        bool DeactivateNetProtection();

        /// <summary>
        /// Answers a pending firewall prompt.
        /// </summary>
        bool ApplyFirewallInspectAnswer(InspectAnswer request);

        /// <summary>
        /// Updates NetProtection blocking page with new page information.
        /// </summary>
        bool UpdateNetProtectionBlockingPage(PageInfo pageInfo);

        /// <summary>
        /// Updates SDK license from license file data.
        /// </summary>
        LicenseUpdateResult UpdateSdkLicense(LicenseFileInfo licenseFile);

        /// <summary>
        /// Prepares for uninstall by uninstalling SDK.
        /// </summary>
        Task<bool> UninstallSdkAsync();

        /// <summary>
        /// Protects a file or directory from modification.
        /// </summary>
        bool ProtectPathFromModification(string path);

        /// <summary>
        /// Removes protection from a file or directory.
        /// </summary>
        bool UnprotectPathFromModification(string path);

        /// <summary>
        /// Waits for any ongoing SDK operations to complete.
        /// </summary>
        Task WaitForSdkUpdateCompletionAsync();

    }
}
