namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Manages the external service-trust helper.
/// </summary>
public interface IServiceTrustKeeper
{
    /// <summary>
    /// Prepares the helper for launch.
    /// </summary>
    bool PrepareHelper();

    /// <summary>
    /// Starts the prepared helper with <paramref name="bundlePid"/> as its argument and returns
    /// once the process is launched.
    /// </summary>
    bool StartHelper(int bundlePid);

    /// <summary>
    /// Counterpart of PrepareHelper, removing what it set up for launch.
    /// </summary>
    void CleanUpHelper();
}
