using Newtonsoft.Json.Linq;
using System;

namespace MessageRpc.Net
{
    //What components use: calls to the server, and the events the server pushes.
    public interface IMessenger
    {
        //The messenger's own flag: set once listening starts, cleared when the link is lost or interrupted.
        bool IsConnected { get; }

        //Raised off the listening thread, in the order the server sent them, so a handler may make a call.
        event EventHandler<Message> OnServerEvent;

        //Sends the call and waits for its reply. An error reply throws RemoteException; a lost link fails the call.
        JToken Call(string method, JToken parameters = null);
    }
}
