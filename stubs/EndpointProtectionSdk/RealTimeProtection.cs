// Stands in for the endpoint-protection SDK: real-time protection and its configurator.
using MessageRpc.Net;
using System.Collections.Generic;

namespace Avira.EndpointProtection
{
    public interface IRealTimeProtection
    {
        bool IsActive();
        void StartProtection();
        void StopProtection();
    }

    public interface IRealTimeProtectionConfigurator
    {
        void ProtectPathFromModification(string path);
        void UnprotectPathFromModification(string path);
        IEnumerable<string> GetPathsProtectedFromModification();
        IEnumerable<string> GetTrustedProcesses();
        void AddTrustedProcess(string exePath);
        void RemoveTrustedProcess(string exePath);
    }

    public class RealTimeProtection : IRealTimeProtection
    {
        private readonly IMessenger messenger;

        public RealTimeProtection(EppClient client) : this(client.Messenger)
        {
        }

        public RealTimeProtection(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public bool IsActive() => (bool)messenger.Call("realtime.is_active");

        public void StartProtection() => messenger.Call("realtime.start");

        public void StopProtection() => messenger.Call("realtime.stop");
    }

    public class RealTimeProtectionConfigurator : IRealTimeProtectionConfigurator
    {
        private readonly IMessenger messenger;

        public RealTimeProtectionConfigurator(EppClient client) : this(client.Messenger)
        {
        }

        public RealTimeProtectionConfigurator(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public void ProtectPathFromModification(string path) => messenger.Call("realtime_config.protect_path", path);

        public void UnprotectPathFromModification(string path) => messenger.Call("realtime_config.unprotect_path", path);

        public IEnumerable<string> GetPathsProtectedFromModification() => messenger.Call("realtime_config.get_protected_paths").ToObject<string[]>();

        public IEnumerable<string> GetTrustedProcesses() => messenger.Call("realtime_config.get_trusted_processes").ToObject<string[]>();

        public void AddTrustedProcess(string exePath) => messenger.Call("realtime_config.add_trusted_process", exePath);

        public void RemoveTrustedProcess(string exePath) => messenger.Call("realtime_config.remove_trusted_process", exePath);
    }
}
