/*
 * Checks that AppUpdateService turns away a package that the real UpdateArtifactPolicy refuses,
 * leaving the file unmoved and uncopied. Only the policy and a null logger are real; every other
 * dependency is passed as null.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TallaVik.Antivirus.WindowsService.Services;
using TallaVik.WindowsServiceApi;

namespace TallaVik.Tests.Service;

public class AppUpdateServiceTests
{
    [Fact]
    public async Task PackageRefusedByThePathRulesIsLeftWhereAndAsItIs()
    {
        var policy = new UpdateArtifactPolicy();
        var service = new AppUpdateService(null!, null!, null!, null!, policy, null!, null!, NullLogger<AppUpdateService>.Instance);
        // Not on a local drive here, so the artifact rule refuses it.
        var package = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.zip");
        File.WriteAllText(package, "not a package");
        try
        {
            // The install dir is the policy's own AppDir, so the package path in the temp folder
            // is the part outside the rules.
            var reason = await service.StartSparsePackageUpdateAsync(package, policy.AppDir, 0, string.Empty);

            Assert.Equal(UpdateRejectReason.InvalidPackage, reason);
            Assert.True(File.Exists(package));
            // No .msix file may appear beside the package, showing it was neither renamed nor
            // copied.
            Assert.False(File.Exists(Path.ChangeExtension(package, ".msix")));
        }
        finally
        {
            // Cleanup runs even when an assertion fails, and File.Delete does nothing for a file
            // that does not exist.
            File.Delete(package);
            File.Delete(Path.ChangeExtension(package, ".msix"));
        }
    }
}
