/*
 * Connects a client to the host and runs every request through one Link per connection. Start
 * opens the stream, builds a Link (a processor thread, a reader thread and a 100 ms watch timer)
 * and blocks until a hello is answered. The reader, the timers and callers only Post actions, and
 * the processor thread runs them in order, so the pending-request table, the id counter and the
 * busy count need no locks. A sequence steps through its transactions by chaining each Send's done
 * callback into the next Send, and results reach the client through Raise. A timed-out request, a
 * silent host or a broken stream fails the waiting requests, while Stop closes without reporting
 * anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using pclibCS.Connect;
using pclibCS.External;
using pclibCS.Protocol.Transactions;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace pclibCS.Protocol
{
    /// <summary>
    /// The client side of the host protocol. A started connection has its own processor thread: every
    /// received message, timer tick and started sequence is handled there, one at a time. Callbacks
    /// (sequence and transaction ends, events) go through the dispatcher given to Start, or run
    /// directly on the processor thread after SetSyncVersion.
    /// </summary>
    public class DpProtocol
    {
        /// <summary>How long (ms) a request may wait for its answer (or for more of it) before it ends with Timeout.</summary>
        internal uint TransactionTimeout = 30000;
        /// <summary>
        /// Period of the Watch timer that expires requests and checks the keep-alive timeout, so
        /// both are detected up to this much late.
        /// </summary>
        const uint WatchPeriod = 100;

        readonly ILnTimerFactory _timers;
        /// <summary>
        /// Handed to connection.Open and waited on together with the hello answer, so
        /// InterruptStart can end a blocked Start; Start resets it first so an earlier interrupt
        /// does not end the next attempt.
        /// </summary>
        readonly ManualResetEvent _interrupt = new ManualResetEvent(false);
        ILnDispatcher _dispatcher;
        bool _sync;
        /// <summary>
        /// Null when not started and after Stop; Run and Request then use a fresh unconnected Link,
        /// so everything fails at once.
        /// </summary>
        Link _link;

        DpProtocol(ILnTimerFactory timerFactory)
        {
            _timers = timerFactory ?? new PlainTimers();
        }

        public static DpProtocol CreateInstance(ILnTimerFactory timerFactory)
        {
            return new DpProtocol(timerFactory);
        }

        /// <summary>
        /// Opens the transport and blocks until the host has answered a hello, the attempt fails,
        /// or InterruptStart is called. Keep-alive: one is sent every period; no traffic from the host
        /// within the timeout counts as disconnected by the host (0 turns either off).
        /// </summary>
        public bool Start(LnConnect connection, uint keepAliveSendingPeriod, uint keepAliveTimeout, ILnDispatcher dispatcher)
        {
            // A second Start drops the previous connection without reporting on its waiting
            // requests.
            Stop();
            _interrupt.Reset();
            _dispatcher = dispatcher;

            Stream stream;
            try
            {
                stream = connection.Open(_interrupt);
            }
            catch (Exception e)
            {
                Trace.TraceWarning("pclibCS: cannot open the connection: {0}", e.Message);
                return false;
            }
            if (stream == null)
                return false;

            var link = new Link(this, stream, keepAliveTimeout);
            var hello = new Hello();
            var answered = new ManualResetEvent(false);
            // Established is written before answered is set, so once Start returns true a later
            // drop raises DisconnectedByHost, while a failed hello never does.
            link.Post(() => link.Send(hello, 0, t =>
            {
                link.Established = !t.Error;
                answered.Set();
            }, null));

            // WaitAny returns 0 only for answered. A silent host still ends the wait: Watch fails
            // the hello after TransactionTimeout (30 s by default), or earlier once
            // keepAliveTimeout passes with nothing received.
            if (WaitHandle.WaitAny(new WaitHandle[] { answered, _interrupt }) != 0 || hello.Error)
            {
                link.Close();
                return false;
            }
            // Keep-alives start only after the hello, and _link is set last, so requests made
            // during Start use the unconnected Link.
            link.StartKeepAlive(keepAliveSendingPeriod);
            _link = link;
            return true;
        }

        public void InterruptStart()
        {
            _interrupt.Set();
        }

        /// <summary>
        /// Closes the connection. Transactions still waiting get no callback.
        /// </summary>
        public void Stop()
        {
            // Clearing _link before closing makes later Run and Request calls fail at once instead
            // of being queued on a closing link.
            var link = _link;
            _link = null;
            if (link != null)
                link.Close();
        }

        /// <summary>
        /// Callbacks then run on the processor's own thread instead of through the dispatcher.
        /// </summary>
        public void SetSyncVersion()
        {
            _sync = true;
        }

        public bool UseDatabase { get; set; }

        public event Action DisconnectedByHost;
        public event Action<bool, string> IsBusyChanged;
        public event Action<int> BusyProgressChanged;
        /// <summary>
        /// A transaction the host started (logout) has completed.
        /// </summary>
        public event Action<Transaction> ServerTranCompleted;

        internal void Run(Sequence s)
        {
            // With the unconnected Link, Post runs Begin at once on the caller's thread, and the
            // whole sequence fails with Disconnected before Run returns.
            var link = _link ?? new Link(this);
            link.Post(() => link.Begin(s));
        }

        /// <summary>One transaction outside a sequence (tunnel open and close); done runs on the processor thread.</summary>
        internal void Request(Transaction tr, uint tunnel, Action<Transaction> done)
        {
            // Without a connection, done runs at once on the caller's thread rather than on a
            // processor thread.
            var link = _link ?? new Link(this);
            link.Post(() => link.Send(tr, tunnel, done, null));
        }

        internal void Raise(Action a)
        {
            // Inline callbacks catch and log their exceptions so a client handler cannot stop the
            // processor thread; dispatched ones run wherever the dispatcher puts them.
            if (_sync || _dispatcher == null)
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Trace.TraceError("pclibCS: a callback failed: {0}", e);
                }
            }
            else
                _dispatcher.BeginInvoke(this, a, new object[0]);
        }

        class PlainTimers : ILnTimerFactory
        {
            public IDisposable CreateTimer(uint periodMs, Action tick)
            {
                // The due time equals the period, so the first tick comes one period after
                // creation; ticks run on thread-pool threads and only Post work.
                return new Timer(_ => tick(), null, periodMs, periodMs);
            }
        }

        class Pending
        {
            public Transaction Tr;
            public Action<Transaction> Done;
            public Action<int> Progress;
            /// <summary>
            /// Refreshed when the request is fully written and whenever a piece of the answer
            /// arrives, so a long transfer times out only when it stalls.
            /// </summary>
            public DateTime Deadline;
        }

        /// <summary>
        /// One open connection: its stream, reader and processor threads, and the requests waiting for answers.
        /// A link made without a stream stands for "not connected": everything sent on it fails at once.
        /// </summary>
        class Link
        {
            readonly DpProtocol _p;
            readonly Stream _stream;
            readonly BlockingCollection<Action> _queue;
            /// <summary>
            /// Requests waiting for answers, keyed by message id; only actions on the processor
            /// thread touch it.
            /// </summary>
            readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();
            readonly uint _keepAliveTimeout;
            readonly List<IDisposable> _timers = new List<IDisposable>();
            int _nextId;
            /// <summary>
            /// Sequences running on this link; IsBusyChanged(false) is raised only when the count
            /// drops back to 0.
            /// </summary>
            int _busy;
            /// <summary>
            /// Ticks of the last bytes from the host, written by the reader thread and read by
            /// Watch, hence Interlocked. It starts at creation, so the keep-alive timeout also
            /// covers the hello.
            /// </summary>
            long _lastReceived = DateTime.UtcNow.Ticks;
            /// <summary>
            /// _closed means the transport is closed and nothing more is sent; _stopped means the
            /// client closed the link and queued actions are skipped.
            /// </summary>
            volatile bool _closed, _stopped;
            internal volatile bool Established;

            internal Link(DpProtocol p)
            {
                _p = p;
                // No stream and no queue: Post runs actions inline and Send fails every request
                // with Disconnected.
                _closed = true;
            }

            internal Link(DpProtocol p, Stream stream, uint keepAliveTimeout)
            {
                _p = p;
                _stream = stream;
                _keepAliveTimeout = keepAliveTimeout;
                _queue = new BlockingCollection<Action>();
                new Thread(Process) { IsBackground = true, Name = "pclibCS processor" }.Start();
                new Thread(Read) { IsBackground = true, Name = "pclibCS reader" }.Start();
                // Watch runs on the processor thread too, so its expiry scan never races Send or
                // Received.
                _timers.Add(p._timers.CreateTimer(WatchPeriod, () => Post(Watch)));
            }

            internal void StartKeepAlive(uint period)
            {
                if (period > 0)
                    lock (_timers)
                        if (!_closed)
                            _timers.Add(_p._timers.CreateTimer(period, () => Post(SendKeepAlive)));
            }

            internal void Post(Action a)
            {
                if (_queue == null)
                {
                    a();
                    return;
                }
                try
                {
                    _queue.Add(a);
                }
                catch (InvalidOperationException)
                {
                    // stopped by the client: nothing more is handled
                }
            }

            void Process()
            {
                foreach (var a in _queue.GetConsumingEnumerable())
                {
                    // Close sets _stopped before completing the queue, so actions still queued at
                    // that point are skipped instead of reporting.
                    if (_stopped)
                        break;
                    // Each action's exception is logged and the loop goes on, so one failure does
                    // not end processing.
                    try
                    {
                        a();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("pclibCS: {0}", e);
                    }
                }
            }

            void Read()
            {
                try
                {
                    Message m;
                    // Read returns null at a clean end of stream, and any exception also ends the
                    // loop; both paths post Dropped.
                    while ((m = Message.Read(_stream, Arriving)) != null)
                    {
                        Interlocked.Exchange(ref _lastReceived, DateTime.UtcNow.Ticks);
                        // A copy per message: a lambda capturing m would see the value the loop
                        // has already overwritten by the time the action runs.
                        var received = m;
                        Post(() => Received(received));
                    }
                }
                catch (Exception)
                {
                    // the transport has ended
                }
                Post(Dropped);
            }

            void Arriving(int id, int done, int total)
            {
                // Called on the reader thread while a body bigger than Chunk arrives; updating
                // _lastReceived keeps a long download from tripping the keep-alive timeout.
                Interlocked.Exchange(ref _lastReceived, DateTime.UtcNow.Ticks);
                Post(() =>
                {
                    Pending p;
                    if (_pending.TryGetValue(id, out p))
                    {
                        p.Deadline = DateTime.UtcNow.AddMilliseconds(_p.TransactionTimeout);
                        if (p.Progress != null)
                            p.Progress((int)(done * 100L / total));
                    }
                });
            }

            /// <summary>Sends tr's request; done runs (on this thread) once tr has its answer or has failed.</summary>
            internal void Send(Transaction tr, uint tunnel, Action<Transaction> done, Action<int> progress)
            {
                Message m;
                try
                {
                    // Request can throw (a file that cannot be read, or a transaction the host
                    // starts); that ends the transaction with a Local DP_ERROR_GENERAL, even when
                    // not connected.
                    m = tr.Request();
                }
                catch (Exception e)
                {
                    tr.Fail(TransactionErrorSourceType.Local, (int)ELnDpErrorCodes.DP_ERROR_GENERAL, e.Message);
                    done(tr);
                    return;
                }
                if (_closed)
                {
                    tr.Fail(TransactionErrorSourceType.Disconnected, (int)ELnDpErrorCodes.DP_ERROR_DISCONNECTED, "Not connected to the host.");
                    done(tr);
                    return;
                }

                // Ids count up from 1 and are shared with keep-alives, so each request's answer
                // matches exactly one Pending.
                m.Id = ++_nextId;
                m.TunnelId = tunnel;
                var p = new Pending { Tr = tr, Done = done, Progress = progress, Deadline = DateTime.UtcNow.AddMilliseconds(_p.TransactionTimeout) };
                // Registered before writing, so if the write fails, Dropped fails this request too
                // and its done still runs.
                _pending[m.Id] = p;
                try
                {
                    // Upload progress is reported only for frames over Chunk when a progress
                    // callback exists; the processor thread is busy until the whole frame is
                    // written.
                    Message.Write(_stream, m, m.Data.Length > Message.Chunk && progress != null ? (Action<int, int>)((d, t) => progress((int)(d * 100L / t))) : null);
                    // The deadline restarts after writing, so upload time does not count against
                    // the wait for the answer.
                    p.Deadline = DateTime.UtcNow.AddMilliseconds(_p.TransactionTimeout);
                }
                catch (Exception)
                {
                    Dropped();
                }
            }

            void Received(Message m)
            {
                if (!m.IsReply)
                {
                    FromHost(m);
                    return;
                }
                Pending p;
                if (!_pending.TryGetValue(m.Id, out p))
                    return; // a keep-alive answer, or an answer that came after its timeout
                // Removed before Finish and Done, so a later Watch or Dropped cannot complete it a
                // second time.
                _pending.Remove(m.Id);
                p.Tr.Finish(m);
                p.Done(p.Tr);
            }

            /// <summary>A request the host started: a logout ends in ServerTranCompleted; a keep-alive is answered.</summary>
            void FromHost(Message m)
            {
                if (m.Kind == "logout")
                {
                    // A fresh Logout with no error is handed over; nothing from the host's message
                    // goes into it.
                    var tr = new Logout();
                    // The host gets its answer before the client hears of the logout.
                    Answer(m.Reply());
                    _p.Raise(() =>
                    {
                        var h = _p.ServerTranCompleted;
                        if (h != null)
                            h(tr);
                    });
                }
                else if (m.Kind == "keepalive")
                    Answer(m.Reply());
                else
                    Answer(m.Reply((int)ELnDpErrorCodes.DP_ERROR_NOT_SUPPORTED, "Not supported: " + m.Kind));
            }

            void Answer(Message m)
            {
                try
                {
                    if (!_closed)
                        Message.Write(_stream, m);
                }
                catch (Exception)
                {
                    // the reader sees the end
                }
            }

            void SendKeepAlive()
            {
                // Sent as a plain request with no Pending entry: Received drops its answer, but
                // Read still refreshes _lastReceived from it.
                if (!_closed)
                    Answer(new Message { Id = ++_nextId, Kind = "keepalive" });
            }

            void Watch()
            {
                if (_closed)
                    return;
                var now = DateTime.UtcNow;
                // For example, with keepAliveTimeout 5000 and the last bytes 5,100 ms ago the link
                // drops; with 0 this check is off.
                if (_keepAliveTimeout > 0 && (now - new DateTime(Interlocked.Read(ref _lastReceived))).TotalMilliseconds > _keepAliveTimeout)
                {
                    Trace.TraceWarning("pclibCS: nothing from the host for {0} ms", _keepAliveTimeout);
                    Dropped();
                    return;
                }
                // Expired ids are collected with ToList first, since removing from a Dictionary
                // while enumerating it throws.
                foreach (var id in _pending.Where(kv => kv.Value.Deadline < now).Select(kv => kv.Key).ToList())
                {
                    var p = _pending[id];
                    _pending.Remove(id);
                    p.Tr.Fail(TransactionErrorSourceType.Timeout, (int)ELnDpErrorCodes.DP_ERROR_TIMEOUT, "The host did not answer in time.");
                    p.Done(p.Tr);
                }
            }

            bool CloseTransport()
            {
                // The lock and the _closed flag let only the first of Close (client thread) and
                // Dropped (processor thread) go on; the stream is disposed outside the lock and
                // its errors are ignored.
                lock (_timers)
                {
                    if (_closed)
                        return false;
                    _closed = true;
                    foreach (var t in _timers)
                        t.Dispose();
                }
                try
                {
                    _stream.Dispose();
                }
                catch (Exception)
                {
                }
                return true;
            }

            /// <summary>The host ended the connection (or went silent): waiting requests fail, then DisconnectedByHost.</summary>
            void Dropped()
            {
                if (!CloseTransport())
                    return;
                // Copied and cleared before any done runs. A done that starts a sequence's next
                // step reaches Send, which now sees _closed and fails it at once, so a sequence
                // without StopOnError fails all its remaining transactions with Disconnected.
                var waiting = _pending.Values.ToList();
                _pending.Clear();
                foreach (var p in waiting)
                {
                    p.Tr.Fail(TransactionErrorSourceType.Disconnected, (int)ELnDpErrorCodes.DP_ERROR_DISCONNECTED, "Disconnected from the host.");
                    p.Done(p.Tr);
                }
                // Only a link whose hello succeeded reports the drop.
                if (Established)
                    _p.Raise(() =>
                    {
                        var h = _p.DisconnectedByHost;
                        if (h != null)
                            h();
                    });
            }

            /// <summary>Closed by the client: nothing more is handled or reported.</summary>
            internal void Close()
            {
                // Set before the queue completes, so nothing already queued is handled; unlike
                // Dropped, waiting requests get no callback.
                _stopped = true;
                CloseTransport();
                if (_queue != null)
                    _queue.CompleteAdding();
            }

            internal void Begin(Sequence s)
            {
                // Every sequence raises IsBusyChanged(true), but only the last one to end raises
                // false.
                _busy++;
                // Read now, so the busy text is the one set when the sequence began.
                var busyString = s.BusyString;
                _p.Raise(() =>
                {
                    var h = _p.IsBusyChanged;
                    if (h != null)
                        h(true, busyString);
                });
                Progress(s, 0);
                Step(s, 0, true);
            }

            void Step(Sequence s, int i, bool ok)
            {
                int n = s.Transactions.Count;
                // Also reached at once for an empty sequence, which then ends with Success true.
                if (i == n)
                {
                    End(s, ok);
                    return;
                }
                var tr = s.Transactions[i];
                if (s.TransactionStarted != null)
                    _p.Raise(() => s.TransactionStarted(tr));
                // The next Step runs inside this done callback, so transactions go out strictly
                // one after another.
                Send(tr, s.Tunnel != null ? s.Tunnel.Id : 0, t =>
                {
                    if (s.TransactionCompleted != null)
                        _p.Raise(() => s.TransactionCompleted(t, !t.Error, t.ErrorSource));
                    // For example, with 4 transactions the second one's completion gives
                    // (1+1)*100/4 = 50, and halfway through the second transfer the piece progress
                    // gives (1*100+50)/4 = 37.
                    Progress(s, (i + 1) * 100 / n);
                    // With StopOnError the rest are not sent; otherwise all of them run and ok
                    // stays false after any failure.
                    if (t.Error && s.StopOnError)
                        End(s, false);
                    else
                        Step(s, i + 1, ok && !t.Error);
                }, pct => Progress(s, (i * 100 + pct) / n));
            }

            void Progress(Sequence s, int total)
            {
                // The sequence's own progress handler and BusyProgressChanged get the same
                // whole-sequence percentage.
                _p.Raise(() =>
                {
                    if (s.Progress != null)
                        s.Progress(s, total);
                    var h = _p.BusyProgressChanged;
                    if (h != null)
                        h(total);
                });
            }

            void End(Sequence s, bool ok)
            {
                // Success is set before any callback is queued, so Completed and the busy handlers
                // can read it.
                s.SetSuccess(ok);
                if (--_busy == 0)
                    _p.Raise(() =>
                    {
                        var h = _p.IsBusyChanged;
                        if (h != null)
                            h(false, null);
                    });
                if (s.Completed != null)
                    _p.Raise(() => s.Completed(s));
            }
        }
    }
}
