/*
 * Wraps the endpoint-protection client's real-time protection settings for write-protected folders
 * and trusted processes. Each change first reads the current list and returns true at once when
 * the list already has the wanted state, so repeated calls are harmless. Otherwise the change is
 * recorded against a configurator bound to a message recorder and then sent as a batch. A path
 * counts as listed when an entry ends with it, ignoring case and trailing backslashes.
 */
using TallaVik.Antivirus.EndpointProtectionClient;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    public class SdkTrustOperations
    {
        private readonly IEndpointProtectionClient _client;

        public SdkTrustOperations(IEndpointProtectionClient client) => _client = client;

        public bool IsFolderProtected(string path)
            => IsListed(_client.CreateRealTimeProtectionConfigurator().GetPathsProtectedFromModification(), path);

        public bool IsProcessListed(string exePath)
            => IsListed(_client.CreateRealTimeProtectionConfigurator().GetTrustedProcesses(), exePath);

        public bool IsTrusted(int pid) => _client.CreateTrustedProcessLauncher().IsTrustedProcess((uint)pid);

        /// <summary>
        /// Short-circuits: an already protected folder returns true without sending anything.
        /// </summary>
        public bool ProtectFolder(string path)
            => IsFolderProtected(path) || Send(cfg => cfg.ProtectPathFromModification(path));

        public bool UnprotectFolder(string path)
            => !IsFolderProtected(path) || Send(cfg => cfg.UnprotectPathFromModification(path));

        public bool AddTrustedProcess(string exePath)
            => IsProcessListed(exePath) || Send(cfg => cfg.AddTrustedProcess(exePath));

        public bool RemoveTrustedProcess(string exePath)
            => !IsProcessListed(exePath) || Send(cfg => cfg.RemoveTrustedProcess(exePath));

        /// <summary>
        /// Records a configurator call through a message recorder and sends the recorded
        /// calls without a UAC prompt for trusted clients.
        /// </summary>
        private bool Send(Action<Avira.EndpointProtection.IRealTimeProtectionConfigurator> record)
        {
            var recorder = _client.CreateMessageRecorder();
            // Exceptions while recording are swallowed; any calls recorded before the throw are
            // still sent, and the send result becomes the return value.
            try { record(_client.CreateRealTimeProtectionConfigurator(recorder)); } catch { }
            return recorder.SendCallsWithoutUacForTrustedClients();
        }

        /// <summary>
        /// A null list counts as not listed; with path "App\" the entry "C:\Tools\App" matches,
        /// because both sides lose trailing backslashes before the suffix test.
        /// </summary>
        private static bool IsListed(IEnumerable<string>? paths, string path)
            => paths is not null &&
                paths.Any(p => p.TrimEnd('\\').EndsWith(path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
    }
}
