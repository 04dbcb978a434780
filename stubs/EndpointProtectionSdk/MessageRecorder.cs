// Stands in for the endpoint-protection SDK: the recorder. A component built on it records its calls
// instead of sending them; SendCallsWithoutUacForTrustedClients sends them to the service as one batch.
using MessageRpc.Net;
using Newtonsoft.Json.Linq;
using System;

namespace Avira.EndpointProtection
{
    public class MessageRecorder : IMessenger
    {
        private readonly IMessenger messenger;
        private readonly JArray calls = new JArray();

        public MessageRecorder(IMessenger messenger)
        {
            this.messenger = messenger;
        }

        public bool IsConnected => messenger.IsConnected;

        public event EventHandler<Message> OnServerEvent
        {
            add => messenger.OnServerEvent += value;
            remove => messenger.OnServerEvent -= value;
        }

        // Recorded, not sent, so there is no answer yet.
        public JToken Call(string method, JToken parameters = null)
        {
            lock (calls)
            {
                calls.Add(new JObject { ["method"] = method, ["params"] = parameters });
            }
            return null;
        }

        // False when nothing was recorded. What was taken for sending is cleared even if the service refuses it,
        // so the recorder can be used again.
        public bool SendCallsWithoutUacForTrustedClients()
        {
            JArray batch;
            lock (calls)
            {
                batch = new JArray(calls);
                calls.Clear();
            }
            return batch.Count > 0 && (bool)messenger.Call("recorder.send_without_uac", batch);
        }
    }
}
