// Stands in for the endpoint-protection SDK: the uninstaller and the trusted-process launcher.
using MessageRpc.Net;

namespace Avira.EndpointProtection
{
    public interface IUninstaller
    {
        // Starts the SDK's uninstaller and returns its process id.
        int InvokeUninstall();
    }

    public interface ITrustedProcessLauncher
    {
        bool IsTrustedProcess(uint processId);
    }

    public class Uninstaller : IUninstaller
    {
        private readonly IMessenger messenger;

        public Uninstaller(EppClient client)
        {
            messenger = client.Messenger;
        }

        public int InvokeUninstall() => (int)messenger.Call("uninstaller.invoke_uninstall");
    }

    public class TrustedProcessLauncher : ITrustedProcessLauncher
    {
        private readonly IMessenger messenger;

        public TrustedProcessLauncher(EppClient client)
        {
            messenger = client.Messenger;
        }

        public bool IsTrustedProcess(uint processId) => (bool)messenger.Call("trusted_launcher.is_trusted_process", processId);
    }
}
