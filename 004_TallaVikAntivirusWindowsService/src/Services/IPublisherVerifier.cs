using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Publisher verification for paths handed in by the UI.
/// </summary>
public interface IPublisherVerifier
{
    /// <summary>
    /// The path comes from the UI, so it is checked here before the service acts on it.
    /// </summary>
    ValidationResult Verify(string filePath);
}
