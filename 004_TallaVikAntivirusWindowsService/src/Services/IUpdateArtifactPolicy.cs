using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Trust rules every path a user hands the service must satisfy before any of its bytes
/// are copied, read, or executed.
/// </summary>
public interface IUpdateArtifactPolicy
{
    /// <summary>
    /// Exposed alongside the rules below; each Validate method must pass before a user-supplied
    /// path is copied, read or executed.
    /// </summary>
    string AppDir { get; }

    /// <summary>Validates an install directory.</summary>
    ValidationResult ValidateInstallDir(string path);

    /// <summary>Validates an update artifact.</summary>
    ValidationResult ValidateArtifact(string path);

    /// <summary>Validates a product file.</summary>
    ValidationResult ValidateProductFile(string path);
}
