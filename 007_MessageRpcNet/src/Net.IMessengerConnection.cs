using System;
using System.Threading;

namespace MessageRpc.Net
{
    //What SyncPipeClient uses to set up the link: the steps of the handshake, then listening.
    public interface IMessengerConnection : IDisposable
    {
        //Raised when the link is lost, but not after an interrupt for shutdown.
        event EventHandler OnUnexpectedDisconnect;

        //Aborts whatever the handshake is waiting for. May be called again and from any thread.
        void CancelConnection();

        //Closes the link and fails the calls still waiting.
        void Interrupt(bool forShutdown);

        void StartListening();

        //Connects to the server's pipe. Each call drops what an earlier attempt left and starts a new link.
        void InitConnection(string pipeName, int timeoutMs, CancellationToken token);

        void WriteBytes(byte[] bytes);

        //Creates the client's own in pipe, sends its name and waits for the server to connect to it.
        void WriteHandleForServer();

        //Null when the server closed the pipe.
        Message ReadMessage();

        void WriteMessage(Message message);
    }
}
