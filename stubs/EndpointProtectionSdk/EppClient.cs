// Stands in for the endpoint-protection SDK: its client, a MessageRpc.Net client on the service's pipe.
using MessageRpc.Net;

namespace Avira.EndpointProtection
{
    public class EppClient : SyncPipeClient
    {
        // The pipe the endpoint-protection service (stubs/EppService) listens on.
        public const string PipeName = "endpoint-protection";
        public const string SdkVersion = "1.0";

        // The real SDK loads its backend from sdkDirectory; the stand-in has nothing to load, so any
        // directory, even an empty one, will do.
        public EppClient(string sdkDirectory) : base(PipeName, SdkVersion)
        {
        }
    }
}
