// Stand-in runtime for Mono.Android's main looper (not Android API): one thread, one queue, a SynchronizationContext.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.StandIn
{
    internal sealed class MainLoop : SynchronizationContext
    {
        // A Tick is a timer's periodic step: it doesn't keep the loop from being idle.
        sealed class Msg { public long Due, Seq; public Action Run; public object Token; public bool Tick; }

        public static MainLoop Instance;
        public static bool IsMainThread => Instance != null && Thread.CurrentThread == Instance.thread;

        readonly object gate = new object();
        readonly List<Msg> queue = new List<Msg>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        Thread thread;
        long seq, lastActivity;
        bool executing;
        int operations;

        public long Now => clock.ElapsedMilliseconds;

        public static MainLoop Start()
        {
            var loop = new MainLoop();
            loop.thread = new Thread(loop.Loop) { IsBackground = true, Name = "main" };
            Instance = loop;
            loop.thread.Start();
            return loop;
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                Msg next = null;
                lock (gate)
                {
                    while (next == null)
                    {
                        var now = Now;
                        if (queue.Count > 0 && queue[0].Due <= now) { next = queue[0]; queue.RemoveAt(0); executing = true; }
                        else Monitor.Wait(gate, queue.Count > 0 ? (int)Math.Max(1, queue[0].Due - now) : 200);
                    }
                }
                // If Host.ReportCrash returns, the loop goes on to the next message, whereas on
                // Android an uncaught exception on the main looper ends the main thread.
                try { next.Run(); }
                catch (Exception e) { Host.ReportCrash(e); }
                finally
                {
                    SetSynchronizationContext(this);
                    lock (gate) { executing = false; if (!next.Tick) lastActivity = Now; Monitor.PulseAll(gate); }
                }
            }
        }

        public void Enqueue(Action run, long delayMs = 0, object token = null, bool tick = false)
        {
            lock (gate)
            {
                var m = new Msg { Due = Now + Math.Max(0, delayMs), Seq = ++seq, Run = run, Token = token, Tick = tick };
                int i = queue.Count;
                while (i > 0 && queue[i - 1].Due > m.Due) i--;
                queue.Insert(i, m);
                if (!tick) lastActivity = Now;
                Monitor.PulseAll(gate);
            }
        }

        public void EnqueueFront(Action run)
        {
            lock (gate)
            {
                queue.Insert(0, new Msg { Due = 0, Seq = ++seq, Run = run });
                lastActivity = Now;
                Monitor.PulseAll(gate);
            }
        }

        public void Remove(object token)
        {
            lock (gate) queue.RemoveAll(m => token == null ? m.Token != null : ReferenceEquals(m.Token, token) || Equals(m.Token, token));
        }

        public void RemoveWhere(Func<object, bool> tokenMatch)
        {
            lock (gate) queue.RemoveAll(m => m.Token != null && tokenMatch(m.Token));
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread) { d(state); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() { Interlocked.Increment(ref operations); }
        public override void OperationCompleted() { Interlocked.Decrement(ref operations); lock (gate) { lastActivity = Now; Monitor.PulseAll(gate); } }

        public T Invoke<T>(Func<T> f)
        {
            T result = default(T);
            Send(_ => result = f(), null);
            return result;
        }

        // Idle: nothing running, nothing but timer ticks due soon, and quiet for a while (longer while async void work is still pending).
        public bool WaitIdle(int quietMs, int busyGraceMs, int timeoutMs)
        {
            if (IsMainThread) return false;
            var start = Now;
            lock (gate)
            {
                while (true)
                {
                    var now = Now;
                    bool dueSoon = queue.Exists(m => !m.Tick && m.Due <= now + quietMs);
                    long quiet = now - lastActivity;
                    if (!executing && !dueSoon && quiet >= quietMs && (Volatile.Read(ref operations) <= 0 || quiet >= busyGraceMs)) return true;
                    if (now - start > timeoutMs) return false;
                    Monitor.Wait(gate, 20);
                }
            }
        }
    }
}
