using System;

namespace MessageRpc.Net
{
    //A client of a MessageRpc server: connects, hands out its messenger and reports the link's state.
    public interface IClient : IDisposable
    {
        IMessenger Messenger { get; }

        event EventHandler OnUnexpectedDisconnect;
        event EventHandler OnConnected;
        event EventHandler<string> OnDebugLog;

        bool IsConnected();
        void Connect(int timeoutMs = 60_000);
    }
}
