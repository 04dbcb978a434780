// Stands in for the endpoint-protection SDK: the firewall, its configurator and the answer to a firewall prompt.
using MessageRpc.Net;
using Newtonsoft.Json.Linq;

namespace Avira.EndpointProtection
{
    public enum RuleAction
    {
        Allow,
        Block,
        AllowOnce,
        BlockOnce
    }

    // The answer to the firewall's question (an inspect) about one connection.
    public class InspectAnswer
    {
        public ulong InspectId { get; set; }
        public RuleAction Action { get; set; }
    }

    public interface IFirewall
    {
    }

    public interface IFirewallConfigurator
    {
        bool Enabled { get; set; }
        void ApplyInspectAnswer(InspectAnswer answer);
    }

    // The product calls none of its members.
    public class Firewall : IFirewall
    {
        public Firewall(EppClient client)
        {
        }
    }

    public class FirewallConfigurator : IFirewallConfigurator
    {
        private readonly IMessenger messenger;

        public FirewallConfigurator(EppClient client) : this(client.Messenger)
        {
        }

        public FirewallConfigurator(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public bool Enabled
        {
            get => (bool)messenger.Call("firewall_config.get_enabled");
            set => messenger.Call("firewall_config.set_enabled", value);
        }

        public void ApplyInspectAnswer(InspectAnswer answer)
        {
            messenger.Call("firewall_config.apply_inspect_answer", new JObject { ["inspect_id"] = answer.InspectId, ["action"] = answer.Action.ToString() });
        }
    }
}
