/*
 * Supplies paths for the protection service's config and installer files.
 */
namespace TallaVik.Antivirus.EndpointProtectionClient
{
    public interface IPathService
    {
        string GetEndpointProtectionServiceConfig(string appRoot);
        string GetEndpointProtectionServiceInstaller();
    }
}
