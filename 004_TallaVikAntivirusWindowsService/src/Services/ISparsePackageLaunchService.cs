namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Starts the packaged GUI through the shell in an unprivileged user's session.
/// </summary>
public interface ISparsePackageLaunchService
{
    /// <summary>
    /// Launches the package's application through the shell.
    /// </summary>
    Task LaunchAppViaShellAsync(nint userToken);
}
