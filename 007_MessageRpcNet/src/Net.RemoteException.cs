using System;

namespace MessageRpc.Net
{
    //The server answered a call with an error.
    public class RemoteException : Exception
    {
        public RemoteException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
