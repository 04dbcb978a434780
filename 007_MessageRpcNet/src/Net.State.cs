using System.Threading;

namespace MessageRpc.Net
{
    public enum States
    {
        Connected,
        Disconnected,
        Disposing,
        Disposed
    }

    //The client's state, read and written from several threads. A new State is Disconnected.
    public class State
    {
        private int value = (int)States.Disconnected;

        public States Value
        {
            get => (States)Volatile.Read(ref this.value);
            set => Volatile.Write(ref this.value, (int)value);
        }
    }
}
