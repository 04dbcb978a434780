namespace TallaVik.Antivirus.WindowsService.Enums;

/// <summary>
/// Stages shown by the update progress window.
/// </summary>
public enum UpdateProgressStage
{
    /// <summary>Updating the product files.</summary>
    Updating,

    /// <summary>Registering the package.</summary>
    Registering,

    /// <summary>Starting the application.</summary>
    Starting
}
