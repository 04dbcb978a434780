using TallaVik.WindowsServiceApi;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// The start methods answer with UpdateRejectReason. None only means the work was accepted or the
/// hand-off began, not that it finished; failures after acceptance are reported elsewhere. The
/// startup hooks and StopForUninstall run outside any request.
/// </summary>
public interface IAppUpdateService
{
    /// <summary>
    /// Starts an update of the packaged app from a signed sparse package.
    /// Returns <see cref="UpdateRejectReason.None"/> when accepted,
    /// or the rejection reason otherwise.
    /// </summary>
    /// <param name="packagePath">The downloaded sparse package (.msix).</param>
    /// <param name="installDir">The staged install's directory.</param>
    /// <param name="clientPid">The calling UI process.</param>
    /// <param name="installer1BundlePath">Path of the staged installer bundle.</param>
    Task<UpdateRejectReason> StartSparsePackageUpdateAsync(string packagePath, string installDir, int clientPid, string installer1BundlePath);

    /// <summary>
    /// Stages and runs a newer installer bundle.
    /// Returns <see cref="UpdateRejectReason.None"/> when the hand-off started, or the rejection
    /// reason otherwise.
    /// </summary>
    Task<UpdateRejectReason> StartInstaller1UpdateAsync(string bundlePath);

    /// <summary>
    /// Startup check: finishes the part of an update that had to restart the service.
    /// </summary>
    Task RecoverAfterRestartAsync();

    /// <summary>
    /// Startup check: repairs the sparse package registration for the given session when needed.
    /// </summary>
    Task RepairRegistrationAsync(int sessionId);

    /// <summary>
    /// Uninstall pre-step: stops update work before the product is removed.
    /// </summary>
    void StopForUninstall();
}
