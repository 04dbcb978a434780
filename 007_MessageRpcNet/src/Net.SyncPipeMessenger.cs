/*
 * Runs the client side of a MessageRpc link over two named pipes, serving both as the handshake
 * steps SyncPipeClient drives and as the messenger components call. InitConnection replaces any
 * earlier Link with a fresh one. WriteHandleForServer, ReadMessage and WriteMessage then run the
 * handshake on that link under its Handshake token, and StartListening hands the in pipe to a
 * background thread. Call registers a completion by id, writes the call and blocks until Listen
 * matches the reply, or fails every pending call when the stream ends.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace MessageRpc.Net
{
    //Two byte-mode pipes: the client writes on the server's pipe (out pipe) and reads on a pipe of its own
    //(in pipe) that the server connects to. Blocking calls wait on async pipe operations, so CancelConnection
    //can break them on every platform.
    public class SyncPipeMessenger : IMessenger, IMessengerConnection
    {
        /// <summary>
        /// One lock for WriteBytes and Write, so frames written from several threads never
        /// interleave on the out pipe.
        /// </summary>
        private readonly object writeLock = new object();
        /// <summary>
        /// Each operation copies this into a local first, so a reconnect running at the same time
        /// cannot switch its pipes halfway through.
        /// </summary>
        private volatile Link link;
        /// <summary>
        /// Lives on the messenger, not the Link, so ids keep rising across reconnects; the first
        /// call gets 1.
        /// </summary>
        private long lastCallId;
        //Only the listening thread chains onto it, so events keep the server's order.
        private Task eventChain = Task.CompletedTask;

        public event EventHandler OnUnexpectedDisconnect;
        public event EventHandler<Message> OnServerEvent;

        public bool IsConnected => link?.Listening == true;

        public void InitConnection(string pipeName, int timeoutMs, CancellationToken token)
        {
            // Marks the old link as shut down, so its listener ends without raising
            // OnUnexpectedDisconnect.
            Interrupt(forShutdown: true);
            var newLink = new Link(token);
            link = newLink;
            newLink.OutPipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // Blocks until connected, timed out, or cancelled by CancelConnection or the client's
            // interrupt token.
            newLink.OutPipe.ConnectAsync(timeoutMs, newLink.Handshake.Token).GetAwaiter().GetResult();
        }

        public void WriteBytes(byte[] bytes)
        {
            var pipe = link.OutPipe;
            lock (writeLock)
            {
                pipe.Write(bytes);
                pipe.Flush();
            }
        }

        public void WriteHandleForServer()
        {
            var current = link;
            // Short and unique: on Linux the name becomes a socket path, which has a small length limit.
            var name = $"mrpc-{Guid.NewGuid():N}";
            current.InPipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            WriteMessage(new Message { Type = Message.Handle, Payload = { ["pipe"] = name } });
            // The server learns the in pipe's name only from the handle message, so the message is
            // sent before the wait.
            current.InPipe.WaitForConnectionAsync(current.Handshake.Token).GetAwaiter().GetResult();
        }

        public Message ReadMessage()
        {
            var current = link;
            return Message.ReadAsync(current.InPipe, current.Handshake.Token).GetAwaiter().GetResult();
        }

        public void WriteMessage(Message message)
        {
            Write(link, message);
        }

        public void StartListening()
        {
            var current = link;
            // Set before the thread starts, so Call accepts calls at once; their replies are
            // matched once the thread reads.
            current.Listening = true;
            new Thread(() => Listen(current)) { IsBackground = true, Name = "MessageRpc listener" }.Start();
        }

        public void CancelConnection()
        {
            // Cancel is linked into Handshake, so this also aborts any handshake wait; it does
            // nothing before the first InitConnection.
            link?.Cancel.Cancel();
        }

        public void Interrupt(bool forShutdown)
        {
            var current = link;
            if (current == null)
                return;
            if (forShutdown)
                current.ForShutdown = true;
            current.Listening = false;
            // Cancelling and disposing the pipes ends the listener's read. If the interrupt is not
            // for shutdown, the listener then raises OnUnexpectedDisconnect.
            current.Cancel.Cancel();
            current.OutPipe?.Dispose();
            current.InPipe?.Dispose();
            DbgLog($"Interrupted (for shutdown: {forShutdown})");
        }

        public JToken Call(string method, JToken parameters = null)
        {
            var current = link;
            if (current?.Listening != true)
                throw new InvalidOperationException("Not connected");

            var id = Interlocked.Increment(ref lastCallId);
            // Completing this from the listener thread then never runs waiting continuations on
            // that thread.
            var reply = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
            current.Pending[id] = reply;
            try
            {
                // Checked again after registering: a link lost in between has already failed what was pending.
                if (!current.Listening)
                    throw new IOException("Connection to the server was lost");
                Write(current, new Message { Type = Message.Call, Id = id, Payload = { ["method"] = method, ["params"] = parameters } });
                // No timeout: this waits until the listener sets the reply or fails it with an
                // IOException.
                var message = reply.Task.GetAwaiter().GetResult();
                if (message.Type == Message.Error)
                    throw new RemoteException(message.Payload.Value<int>("code"), message.Payload.Value<string>("message"));
                // Null when the reply carries no "result".
                return message.Payload["result"];
            }
            finally
            {
                // Runs whether the reply came, an error threw or the write failed, so Pending
                // keeps no stale ids.
                current.Pending.TryRemove(id, out _);
            }
        }

        public void Dispose()
        {
            Interrupt(forShutdown: true);
        }

        private void Listen(Link current)
        {
            DbgLog("Listening");
            try
            {
                Message message;
                // Reads under Cancel, not Handshake, so the interrupt token no longer ends the
                // link. A null message means the server closed its pipe.
                while ((message = Message.ReadAsync(current.InPipe, current.Cancel.Token).GetAwaiter().GetResult()) != null)
                {
                    // A reply whose id is no longer pending, because its caller has already left,
                    // is dropped.
                    if (message.Type == Message.Event)
                        eventChain = eventChain.ContinueWith(_ => OnServerEvent?.Invoke(this, message), TaskScheduler.Default);
                    else if (current.Pending.TryRemove(message.Id, out var reply))
                        reply.TrySetResult(message);
                }
            }
            catch (Exception e)
            {
                DbgLog($"Listening ended: {e.Message}");
            }

            // Cleared before failing pending calls, so a new Call refuses instead of waiting
            // forever.
            current.Listening = false;
            foreach (var reply in current.Pending.Values)
                reply.TrySetException(new IOException("Connection to the server was lost"));
            // An interrupt for shutdown has already cancelled and disposed this link.
            if (current.ForShutdown)
                return;

            DbgLog("Connection lost");
            current.Cancel.Cancel();
            current.OutPipe.Dispose();
            current.InPipe.Dispose();
            // Raised on the thread pool, so a handler that reconnects does not run on the ending
            // listener thread.
            Task.Run(() => OnUnexpectedDisconnect?.Invoke(this, EventArgs.Empty));
        }

        private void Write(Link current, Message message)
        {
            lock (writeLock)
            {
                message.WriteTo(current.OutPipe);
            }
        }

        private static void DbgLog(string msg)
        {
            DebugLogger.Log(nameof(SyncPipeMessenger), msg);
        }

        //One connection: its pipes, its cancellation and the calls waiting on it. A reconnect makes a new Link,
        //so a listener that ends late touches only its own.
        private sealed class Link
        {
            public Link(CancellationToken interruptToken)
            {
                // The client's interrupt token aborts the handshake only; once listening, only Cancel ends the link.
                Handshake = CancellationTokenSource.CreateLinkedTokenSource(interruptToken, Cancel.Token);
            }

            public CancellationTokenSource Cancel { get; } = new CancellationTokenSource();
            public CancellationTokenSource Handshake { get; }
            public ConcurrentDictionary<long, TaskCompletionSource<Message>> Pending { get; } = new ConcurrentDictionary<long, TaskCompletionSource<Message>>();
            public NamedPipeClientStream OutPipe { get; set; }
            public NamedPipeServerStream InPipe { get; set; }
            public volatile bool Listening;
            public volatile bool ForShutdown;
        }
    }
}
