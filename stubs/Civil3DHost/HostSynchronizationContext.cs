// Part of the host stand-in, written for this project: the host's one UI thread, where awaited work comes back to.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Civil3DHost
{
    // Continuations posted here run on the host's thread when it is idle, as on the host's UI thread.
    internal sealed class HostSynchronizationContext : SynchronizationContext
    {
        private readonly Queue<KeyValuePair<SendOrPostCallback, object>> _posted = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        private readonly object _lock = new object();
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_lock)
            {
                _posted.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
                Monitor.PulseAll(_lock);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == _thread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs posted work until none has come for quietMilliseconds.
        public void RunUntilQuiet(int quietMilliseconds)
        {
            var quiet = Stopwatch.StartNew();
            while (quiet.ElapsedMilliseconds < quietMilliseconds)
            {
                KeyValuePair<SendOrPostCallback, object> work;
                lock (_lock)
                {
                    if (_posted.Count == 0)
                    {
                        Monitor.Wait(_lock, (int)System.Math.Max(1, quietMilliseconds - quiet.ElapsedMilliseconds));
                        continue;
                    }
                    work = _posted.Dequeue();
                }
                Session.Guard(() => work.Key(work.Value));
                quiet.Restart();
            }
        }
    }
}
