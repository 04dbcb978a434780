// Stands in for the endpoint-protection SDK: scanner, scanner configurator, quarantine and system events.
// The product calls none of their members, so they have none.
using MessageRpc.Net;

namespace Avira.EndpointProtection
{
    public interface IScanner
    {
    }

    public interface IScannerConfigurator
    {
    }

    public interface IQuarantine
    {
    }

    public interface ISystemEvents
    {
    }

    public class Scanner : IScanner
    {
        public Scanner(EppClient client, string scanSessionId)
        {
        }
    }

    public class ScannerConfigurator : IScannerConfigurator
    {
        public ScannerConfigurator(IMessenger messenger)
        {
        }
    }

    public class Quarantine : IQuarantine
    {
        public Quarantine(EppClient client)
        {
        }

        public Quarantine(MessageRecorder recorder)
        {
        }
    }

    public class SystemEvents : ISystemEvents
    {
        public SystemEvents(EppClient client)
        {
        }
    }
}
