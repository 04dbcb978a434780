using System;

namespace MessageRpc.Net
{
    //A handshake failure after which no further attempt is made.
    public class FatalHandshakeException : Exception
    {
        public FatalHandshakeException(string message) : base(message)
        {
        }
    }
}
