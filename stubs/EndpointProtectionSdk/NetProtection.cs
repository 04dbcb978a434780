// Stands in for the endpoint-protection SDK: net protection and its configurator.
using MessageRpc.Net;
using Newtonsoft.Json.Linq;

namespace Avira.EndpointProtection
{
    public interface INetProtection
    {
        bool IsActive();
        void StartProtection();
        void StopProtection();
    }

    public interface INetProtectionConfigurator
    {
        // The page shown when net protection blocks a site, one for each reason.
        string BlockingPageOnAucCategoryDetection { set; }
        string BlockingPageOnFileDetection { set; }
        string BlockingPageOnRequest { set; }
        string BlockingPageOnBlacklisted { set; }
    }

    public class NetProtection : INetProtection
    {
        private readonly IMessenger messenger;

        public NetProtection(EppClient client) : this(client.Messenger)
        {
        }

        public NetProtection(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public bool IsActive() => (bool)messenger.Call("net.is_active");

        public void StartProtection() => messenger.Call("net.start");

        public void StopProtection() => messenger.Call("net.stop");
    }

    public class NetProtectionConfigurator : INetProtectionConfigurator
    {
        private readonly IMessenger messenger;

        public NetProtectionConfigurator(EppClient client) : this(client.Messenger)
        {
        }

        public NetProtectionConfigurator(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public string BlockingPageOnAucCategoryDetection { set => SetBlockingPage("auc_category_detection", value); }
        public string BlockingPageOnFileDetection { set => SetBlockingPage("file_detection", value); }
        public string BlockingPageOnRequest { set => SetBlockingPage("request", value); }
        public string BlockingPageOnBlacklisted { set => SetBlockingPage("blacklisted", value); }

        private void SetBlockingPage(string reason, string path)
        {
            messenger.Call("net_config.set_blocking_page", new JObject { ["reason"] = reason, ["path"] = path });
        }
    }
}
