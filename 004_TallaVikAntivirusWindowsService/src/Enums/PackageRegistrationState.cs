namespace TallaVik.Antivirus.WindowsService.Enums;

/// <summary>
/// State of the package registration, from the service's point of view.
/// </summary>
public enum PackageRegistrationState
{
    /// <summary>
    /// The registration matches the expected install.
    /// </summary>
    Current,

    /// <summary>A registration exists, but does not match the expected install.</summary>
    Outdated,

    /// <summary>No such registration.</summary>
    Absent
}
