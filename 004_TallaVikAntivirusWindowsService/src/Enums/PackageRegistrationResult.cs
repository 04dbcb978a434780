namespace TallaVik.Antivirus.WindowsService.Enums;

/// <summary>
/// Outcome of a package registration.
/// </summary>
public enum PackageRegistrationResult
{
    /// <summary>The package is registered.</summary>
    Registered,
    /// <summary>The registration failed.</summary>
    Failed,
    /// <summary>The outcome could not be determined.</summary>
    Unknown
}
