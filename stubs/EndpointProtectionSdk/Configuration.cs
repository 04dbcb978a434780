// Stands in for the endpoint-protection SDK: the configuration.
using MessageRpc.Net;

namespace Avira.EndpointProtection
{
    public interface IConfiguration
    {
        // True when the service took the licence; a refusal comes back as a RemoteException with its code.
        bool UpdateOemLicense(string licenseFilePath);
    }

    public class Configuration : IConfiguration
    {
        private readonly IMessenger messenger;

        public Configuration(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public bool UpdateOemLicense(string licenseFilePath) => (bool)messenger.Call("configuration.update_oem_license", licenseFilePath);
    }
}
