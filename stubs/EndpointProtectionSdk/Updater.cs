// Stands in for the endpoint-protection SDK: the updater. The service pushes an update's progress as events.
using MessageRpc.Net;
using System;

namespace Avira.EndpointProtection
{
    public enum UpdateResult
    {
        Succeeded,
        Failed
    }

    public enum UpdateStatus
    {
        Idle,
        Running
    }

    public interface IUpdater
    {
        event EventHandler<UpdateResult> UpdateFinished;
        event EventHandler<UpdateStatus> StatusChanged;
        bool IsUpdateRunning();
    }

    public class Updater : IUpdater
    {
        private readonly IMessenger messenger;

        public Updater(EppClient client)
        {
            messenger = client.Messenger;
            messenger.OnServerEvent += OnServerEvent;
        }

        public event EventHandler<UpdateResult> UpdateFinished;
        public event EventHandler<UpdateStatus> StatusChanged;

        public bool IsUpdateRunning() => (bool)messenger.Call("updater.is_update_running");

        private void OnServerEvent(object sender, Message message)
        {
            var data = message.Payload["data"];
            switch (message.Payload.Value<string>("event"))
            {
                case "updater.status_changed":
                    StatusChanged?.Invoke(this, data.ToObject<UpdateStatus>());
                    break;
                case "updater.update_finished":
                    UpdateFinished?.Invoke(this, data.ToObject<UpdateResult>());
                    break;
            }
        }
    }
}
