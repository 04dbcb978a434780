/*
 * Checks the path rules of UpdateArtifactPolicy. An install directory must lie inside the app
 * folder the installer uses. Prefix look-alikes, paths climbing out and blank input are refused. A
 * product file outside the app folder is refused for its location alone.
 */
using TallaVik.Antivirus.WindowsService.Services;

namespace TallaVik.Tests.Service;

public class UpdateArtifactPolicyTests
{
    private readonly UpdateArtifactPolicy _policy = new();

    [Fact]
    public void InstallDirMustLieInTheAppFolderTheInstallerUses()
    {
        // The folder Installer1 extracts the app into (002's PathHelper).
        var programFiles = Environment.GetEnvironmentVariable("ProgramW6432")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process, and the
        // special-folder lookup covers its absence.
        var installerAppDir = Path.Combine(programFiles, @"Northwind Labs\TallaVik Components\TallaVik Security Center");

        Assert.True(_policy.ValidateInstallDir(Path.Combine(installerAppDir, "App")).IsValid);
        Assert.True(_policy.ValidateInstallDir(_policy.AppDir).IsValid);
        // A sibling sharing the prefix, and a path climbing out, are outside.
        Assert.False(_policy.ValidateInstallDir(_policy.AppDir + "X").IsValid);
        // Path.Combine leaves ".." in place, so the policy itself must resolve the path to see
        // that it leaves AppDir.
        Assert.False(_policy.ValidateInstallDir(Path.Combine(_policy.AppDir, "..", "Other")).IsValid);
        // A path of only whitespace counts as empty.
        Assert.Equal("path is empty", _policy.ValidateInstallDir(" ").Reason);
    }

    [Fact]
    public void ProductFileOutsideTheAppFolderIsRefusedBeforeItsExistenceIsChecked()
    {
        // A random folder under temp that does not exist, so a refusal about location rather than
        // absence shows which check runs first.
        var outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "page.html");

        var result = _policy.ValidateProductFile(outside);

        Assert.False(result.IsValid);
        Assert.Contains("outside the protected app folder", result.Reason);
    }
}
