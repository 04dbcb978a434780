/*
 * Connects a client to a pipe server through one messenger object, runs a fixed handshake on a
 * background task and tracks the client's state for callers. Connect checks the overall timeout
 * and then, under a lock shared with Dispose, calls TryConnect until an attempt succeeds, the time
 * runs out or disposal is requested. Each TryConnect makes a new cancellation token, runs
 * Handshake as a long-running task and waits a per-try timeout. On timeout it cancels the token
 * and the messenger connection and waits about five more seconds for the task to end. Only after
 * the handshake finishes does it start listening and mark the state Connected; an unexpected
 * disconnect from the messenger sets the state back to Disconnected.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MessageRpc.Net
{
    /// <summary>
    /// The state field is written by Connect, TryConnect and Dispose under connectDisposeLock, and
    /// by the disconnect handler without it.
    /// </summary>
    public class SyncPipeClient : IClient
    {
        /// <summary>
        /// Sent in the hello reply as protocol_version; as a mutable static field, a change affects
        /// every instance.
        /// </summary>
        public static string ProtocolVersion = "1.0";
        /// <summary>
        /// Counts attempts for the current Connect call only; it is reset to zero when a retry loop
        /// starts and is used only in logs.
        /// </summary>
        protected int ConnectionAttemptCount = 0;
        /// <summary>
        /// Lower bound for Connect's timeout; the upper bound is fixed at 300000 ms.
        /// </summary>
        protected int MinConnectTimeoutMs = 5_000; //testable
        /// <summary>
        /// When every try times out, each costs at least 4000 ms plus the 900 ms pause, so attempts
        /// start near 0, 4900, … 58800 ms and a 60000 ms budget allows at most 13.
        /// </summary>
        protected int ConnectTimeoutPerTry = 4_000; //testable
        /// <summary>
        /// Slept only after a non-fatal failure; a success breaks out and a fatal error throws
        /// before reaching the sleep.
        /// </summary>
        protected int WaitTimeBetweenConnectRetry = 900; //testable
        private readonly State state = new State();
        /// <summary>
        /// Connect holds this for its whole retry loop, so Dispose on another thread waits until
        /// that loop ends.
        /// </summary>
        private readonly object connectDisposeLock = new object();
        private readonly string eppPipeName;
        private readonly string sdkVersion;
        /// <summary>
        /// Kept so Dispose can detach this client's handlers from the static DebugLogger event.
        /// </summary>
        private readonly List<EventHandler<string>> loggers = new List<EventHandler<string>>();

        /// <summary>
        /// Stored so Dispose can unsubscribe the same delegate instance.
        /// </summary>
        private readonly EventHandler onUnexpectedDisconnectHandler;
        /// <summary>
        /// Replaced for every attempt by TryConnect, cancelled on handshake timeout or by Dispose,
        /// and disposed before the next attempt or on Dispose.
        /// </summary>
        private CancellationTokenSource interruptTokenSource;
        private CancellationToken interruptToken;
        //Set by Dispose before it waits for the lock, so a Connect retrying under the lock stops.
        private volatile bool disposeRequested;
        /// <summary>
        /// Messenger and MessengerConnection are the same SyncPipeMessenger seen through two
        /// interfaces.
        /// </summary>
        public IMessenger Messenger { get; }
        private IMessengerConnection MessengerConnection { get; }


        /// <summary>
        /// Only stores the handshake inputs and wires the disconnect event; no connection is
        /// attempted until Connect.
        /// </summary>
        public SyncPipeClient(string eppPipeName, string sdkVersion)
        {
            this.eppPipeName = eppPipeName;
            this.sdkVersion = sdkVersion;
            var messengerConnection = new SyncPipeMessenger();
            Messenger = messengerConnection;
            MessengerConnection = messengerConnection;
            DbgLog("SyncPipeClient created");

            // Setting Disconnected makes IsConnected false and lets a later Connect retry; the
            // event is forwarded with this client as sender.
            onUnexpectedDisconnectHandler = (s, e) =>
            {
                DbgLog("OnUnexpectedDisconnectHandler was called");
                state.Value = States.Disconnected;
                OnUnexpectedDisconnect?.Invoke(this, e);
            };
            MessengerConnection.OnUnexpectedDisconnect += onUnexpectedDisconnectHandler;
        }

        //Fired when the messenger reports an unexpected disconnect.
        public event EventHandler OnUnexpectedDisconnect;

        //Fired when the handshake with the server succeeded.
        public event EventHandler OnConnected;

        //Events from DebugLogger
        public event EventHandler<string> OnDebugLog
        {
            // DebugLogger's event is static and shared by every instance, so the handler is also
            // remembered for Dispose.
            add
            {
                DebugLogger.OnDebugLog += value;
                loggers.Add(value);
            }
            remove
            {
                DebugLogger.OnDebugLog -= value;
                loggers.Remove(value);
            }
        }

        /// <summary>
        /// Both must agree: a messenger that lost its link without raising the disconnect event
        /// still gives false here.
        /// </summary>
        public bool IsConnected()
        {
            return state.Value == States.Connected && Messenger.IsConnected;
        }

        public void Dispose()
        {
            // Cancels before taking the lock so a handshake in progress can abort. Connect holds
            // the lock for the whole retry loop, so without this Dispose could wait up to the full
            // connect timeout. The flag stops further retries, since each one takes a new token.
            disposeRequested = true;
            try
            {
                interruptTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // A retry replaced the token source meanwhile; the flag still stops it.
            }
            // A second Dispose finds Disposed and returns after logging, so repeated calls are
            // harmless.
            lock (connectDisposeLock)
            {
                if (state.Value == States.Disposed)
                {
                    DbgLog("Already disposed");
                    return;
                }

                DbgLog("Disposing ...");
                state.Value = States.Disposing;
                // Unsubscribing before the messenger is disposed keeps a disconnect raised during
                // teardown from setting Disconnected or reaching OnUnexpectedDisconnect
                // subscribers.
                MessengerConnection.OnUnexpectedDisconnect -= onUnexpectedDisconnectHandler;
                MessengerConnection.Dispose();
                DisposeInterruptToken();
                state.Value = States.Disposed;
                DbgLog("Disposed");

                // Only this client's handlers leave the shared logger; handlers added by other
                // instances stay.
                if (loggers.Count > 0)
                {
                    foreach (var logger in loggers)
                    {
                        DebugLogger.OnDebugLog -= logger;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks the caller until connected, the time budget ends or disposal stops it; a disposed
        /// client throws InvalidOperationException.
        /// </summary>
        public void Connect(int timeoutMs = 60_000)
        {
            // With the default minimum, 60000 passes while 4999 and 300001 are rejected before the
            // lock is taken.
            if (timeoutMs < MinConnectTimeoutMs || timeoutMs > 300_000)
            {
                DbgLog($"Timeout exceeded the accepted value between {MinConnectTimeoutMs} to 300000 exception");
                throw new InvalidOperationException($"Timeout exceeded the accepted value between {MinConnectTimeoutMs} to 300000");
            }

            lock (connectDisposeLock)
            {
                switch (state.Value)
                {
                    // A live link returns without a handshake and without raising OnConnected
                    // again.
                    case States.Connected when Messenger.IsConnected:
                        DbgLog("Already connected");
                        break;

                    case States.Connected:
                    case States.Disconnected:
                        DbgLog("Connecting ...");
                        // A Connected state with a lost link counts as connected only once an
                        // attempt succeeds again.
                        state.Value = States.Disconnected;
                        ConnectionAttemptCount = 0;
                        Exception connectionProblem = null;
                        var stopWatch = new Stopwatch();
                        try
                        {
                            stopWatch.Start();
                            // Elapsed time is checked only before each attempt, so an attempt
                            // started at 59000 ms of a 60000 ms budget still runs its full per-try
                            // wait.
                            while (stopWatch.ElapsedMilliseconds < timeoutMs && !disposeRequested && state.Value != States.Disposing && state.Value != States.Disposed)
                            {
                                ConnectionAttemptCount++;
                                try
                                {
                                    DbgLog($"Connection attempt no. {ConnectionAttemptCount}");
                                    TryConnect(ConnectTimeoutPerTry);
                                    break;
                                }
                                catch (FatalHandshakeException fatalEx)
                                {
                                    DbgLog($"Fatal handshake error, aborting all retries: {fatalEx.Message}");
                                    // A fatal error ends Connect at once, ignoring the remaining
                                    // budget; the state stays Disconnected.
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    DbgLog($"Exception saved from connection attempt no. {ConnectionAttemptCount}: {ex.Message}");
                                    // Only the last failure is kept for the final throw; earlier
                                    // ones appear only in the log.
                                    connectionProblem = ex;
                                }

                                Thread.Sleep(WaitTimeBetweenConnectRetry);
                            }
                        }
                        finally
                        {
                            stopWatch.Stop();
                        }

                        // Also reached when the budget expired or disposal was requested; if no
                        // attempt ran, connectionProblem is null and a generic Exception is
                        // thrown.
                        if (state.Value != States.Connected)
                        {
                            DbgLog($"Connection was unsuccessful after {ConnectionAttemptCount} tries in {timeoutMs} Milliseconds. Last error: {connectionProblem?.Message}");
                            throw connectionProblem ?? new Exception("Unknown exception on connect");
                        }

                        DbgLog("Connected");
                        DbgLog($"Calling [{OnConnected?.GetInvocationList().Length ?? 0}] OnConnected handlers ...");
                        // Handlers run on the connecting thread while the lock is held; the lock
                        // is re-entrant for this thread, but other threads calling Connect or
                        // Dispose wait until every handler returns.
                        OnConnected?.Invoke(this, null);
                        break;

                    case States.Disposing:
                    case States.Disposed:
                        DbgLog("Already disposed exception");
                        throw new InvalidOperationException("Client already disposed");

                    default:
                        // Every defined state is handled above, so only an unknown enum value
                        // lands here.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Cancels the token checked by Handshake and given to InitConnection, then cancels the
        /// messenger's pending connection and interrupts it with forShutdown set.
        /// </summary>
        private void CancelHandshake()
        {
            interruptTokenSource?.Cancel();
            MessengerConnection.CancelConnection();
            MessengerConnection.Interrupt(forShutdown: true);
            DbgLog("Canceled handshake due to timeout");
        }

        /// <summary>
        /// One attempt: returns with state Connected or throws the error Connect records for this
        /// attempt.
        /// </summary>
        private void TryConnect(int timeoutMs)
        {
            // The previous attempt's source is disposed first, so a cancel from an earlier timeout
            // cannot affect this attempt.
            DisposeInterruptToken();
            interruptTokenSource = new CancellationTokenSource();
            interruptToken = interruptTokenSource.Token;
            DbgLog("Set up cancellation token");

            // The task gets CancellationToken.None, so it always starts; stopping it relies on
            // interruptToken. LongRunning asks for a dedicated thread because Handshake makes
            // blocking calls.
            var task = Task.Factory.StartNew(() => Handshake(timeoutMs), CancellationToken.None,
                TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning, TaskScheduler.Default);
            try
            {
                DbgLog($"Waiting {timeoutMs} Milliseconds for successful connection ...");
                // Returns false on timeout; a faulted handshake makes Wait throw
                // AggregateException, which is unwrapped below.
                if (!task.Wait(timeoutMs))
                {
                    DbgLog("Handshake timeout");
                    CancelHandshake();

                    Exception connectionProblem = null;
                    try
                    {
                        // Comparing the difference with zero stays correct even when TickCount
                        // wraps past int.MaxValue.
                        int lastForceCloseTs = Environment.TickCount + 5000;
                        // Calls CancelConnection again every 25 ms until the task ends or about
                        // 5000 ms pass.
                        while (!task.Wait(25))
                        {
                            MessengerConnection.CancelConnection();
                            if (Environment.TickCount - lastForceCloseTs >= 0)
                                break;
                        }
                    }
                    catch (AggregateException aggregateException)
                    {
                        // The handshake's own exception arrives wrapped; its first inner exception
                        // becomes the reported error.
                        connectionProblem = aggregateException.InnerExceptions.FirstOrDefault();
                    }
                    catch (Exception e)
                    {
                        connectionProblem = e;
                    }

                    // If the handshake thread is still running after the cancel loop, no retry is attempted.
                    if (!task.IsCompleted)
                    {
                        DbgLog("CRITICAL: Handshake task did not exit after cancel-loop - cancellation failed");
                        throw new FatalHandshakeException("Connection cancellation failed: handshake thread did not respond to CancelIoEx within 5 seconds. This indicates a critical I/O layer issue. Connection cannot be retried.");
                    }

                    // Covers a task that ended faulted after the last Wait in the loop returned
                    // false.
                    if (task.IsFaulted && connectionProblem == null)
                        connectionProblem = task.Exception?.InnerExceptions.FirstOrDefault();
                    DbgLog("Pipes released due to timeout");
                    // A task that ended without fault after the timeout still fails this attempt,
                    // reported as TimeoutException.
                    throw connectionProblem ?? new TimeoutException("Handshake timeout");
                }
            }
            catch (AggregateException exc)
            {
                // Unwraps the step exception Handshake threw, such as "Server did not accept", so
                // Connect records it directly.
                DbgLog("Re-throw the exception from handshake task");
                throw exc.InnerExceptions[0];
            }
            catch (OperationCanceledException)
            {
                // Gives the handshake task up to 5000 ms more, ignoring its outcome, then fails
                // the attempt so Connect may retry.
                DbgLog("Handshake was aborted. Awaiting the end of the handshake task ...");
                try
                {
                    // Handshake is aborted but task still running...
                    task.Wait(5000);
                }
                catch
                {
                    //we are aborting anyway, so nothing to do here
                }

                throw new Exception("Connect was aborted");
            }

            // Reached only when the handshake finished in time without throwing; listening starts
            // after the hello and accept reads, then the Connected state ends Connect's loop.
            MessengerConnection.StartListening();
            state.Value = States.Connected;
        }

        /// <summary>
        /// Acts only between handshake steps; the thrown OperationCanceledException faults the task
        /// rather than stopping a step already running.
        /// </summary>
        private void CheckForHandshakeCancelRequest()
        {
            if (interruptToken.IsCancellationRequested)
            {
                DbgLog("Handshake cancel request received");
                throw new OperationCanceledException("Received handshake cancel request");
            }
        }

        /// <summary>
        /// Steps run in a fixed order: open the pipe, send the pid, send a handle, answer hello,
        /// read accept. Each failure is rethrown as an Exception naming its step, with the original
        /// as inner exception.
        /// </summary>
        private void Handshake(int timeoutMs)
        {
            DbgLog("Start handshake");
            try
            {
                // The per-try timeout and the current token are passed in, so the messenger's
                // initial connect can also be cut short.
                MessengerConnection.InitConnection(eppPipeName, timeoutMs, interruptToken);
            }
            catch (Exception e)
            {
                DbgLog($"Connection to outPipe failed exception: {e}");
                throw new Exception("Connection to outPipe failed", e);
            }
            DbgLog("Connected to outPipe");

            //this is a potential abort point
            CheckForHandshakeCancelRequest();

            try
            {
                var pid = Process.GetCurrentProcess().Id;
                // BitConverter gives the int's four bytes in machine byte order; on little-endian
                // hardware pid 1234 is sent as D2 04 00 00.
                MessengerConnection.WriteBytes(BitConverter.GetBytes(pid));
            }
            catch (Exception e)
            {
                DbgLog($"Writing pid to outPipe failed exception: {e}");
                throw new Exception("Writing pid to outPipe failed", e);
            }
            DbgLog("Wrote pid to outPipe");

            //this is a potential abort point
            CheckForHandshakeCancelRequest();

            try
            {
                MessengerConnection.WriteHandleForServer();
            }
            catch (Exception e)
            {
                DbgLog($"Writing inPipe handle to outPipe failed exception: {e}");
                throw new Exception("Writing inPipe handle to outPipe failed", e);
            }
            DbgLog("Wrote inPipe handle to outPipe");

            //this is a potential abort point
            CheckForHandshakeCancelRequest();

            try
            {
                // A wrong first message throws, and the catch below rewraps it, so the caller sees
                // "Invalid hello exchange" with the hello error inside.
                var message = MessengerConnection.ReadMessage();
                if (!Message.IsHello(message))
                {
                    DbgLog("Invalid server side hello exception");
                    throw new Exception("Invalid server side hello");
                }
                DbgLog("Received server side hello");
                // The received hello is reused as the reply; the string values convert implicitly
                // to JToken before it is written back.
                message.Payload["protocol_version"] = ProtocolVersion;
                message.Payload["client_sdk_version"] = sdkVersion;
                MessengerConnection.WriteMessage(message);
            }
            catch (Exception e)
            {
                DbgLog($"Invalid hello exchange exception: {e}");
                throw new Exception("Invalid hello exchange", e);
            }
            DbgLog("Hello exchanged");

            //this is a potential abort point
            CheckForHandshakeCancelRequest();

            try
            {
                // Handshake returns normally only after this accept; anything else is wrapped as
                // "Server did not accept".
                var message = MessengerConnection.ReadMessage();
                if (!Message.IsAccept(message))
                {
                    DbgLog("Invalid server side accept exception");
                    throw new Exception("Invalid server side accept");
                }
            }
            catch (Exception e)
            {
                DbgLog($"Server did not accept exception {e}");
                throw new Exception("Server did not accept", e);
            }
            DbgLog("Server accepted");
            DbgLog("Handshake succeeded");
        }

        /// <summary>
        /// Nulling the field makes later ?. Cancel calls do nothing; interruptToken still holds the
        /// last token.
        /// </summary>
        private void DisposeInterruptToken()
        {
            interruptTokenSource?.Dispose();
            interruptTokenSource = null;
        }


        /// <summary>
        /// Every message is tagged with the class name and reaches every OnDebugLog subscriber of
        /// any instance, since DebugLogger is static.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private static void DbgLog(string msg)
        {
            DebugLogger.Log(nameof(SyncPipeClient), msg);
        }
    }
}
