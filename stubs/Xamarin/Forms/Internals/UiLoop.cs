// Part of the Xamarin.Forms stand-in: the one UI thread of the application (Android's main looper). Actions
// posted with Device.BeginInvokeOnMainThread, timers from Device.StartTimer and the continuations of 'await'
// in the app's handlers (through its SynchronizationContext) all run on it, one at a time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Xamarin.Forms.Internals
{
    static class UiLoop
    {
        sealed class Timer
        {
            public TimeSpan Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        sealed class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsUiThread) d(state);
                else Invoke(() => d(state));
            }

            public override void OperationStarted() => Interlocked.Increment(ref pendingOperations);
            public override void OperationCompleted() => Interlocked.Decrement(ref pendingOperations);
            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly Context context = new Context();
        static Thread thread;
        static bool stopping;
        static bool busy;
        static TimeSpan lastActivity;
        static int pendingOperations;

        public static event Action<Exception> UnhandledException;

        public static bool IsUiThread => thread != null && Thread.CurrentThread == thread;
        public static bool IsRunning => thread != null;
        public static SynchronizationContext SynchronizationContext => context;

        public static void Start()
        {
            lock (gate)
            {
                if (thread != null) return;
                stopping = false;
                // The loop runs on a background thread it starts itself, not on the process's
                // first thread as Android's main looper does, so it does not keep the process
                // alive.
                thread = new Thread(Run) { IsBackground = true, Name = "UI" };
                thread.Start();
            }
        }

        public static void Stop()
        {
            Thread running;
            lock (gate)
            {
                running = thread;
                if (running == null) return;
                stopping = true;
                Monitor.PulseAll(gate);
            }
            if (Thread.CurrentThread != running) running.Join();
            lock (gate) thread = null;
        }

        public static void Clear()
        {
            lock (gate)
            {
                queue.Clear();
                timers.Clear();
                pendingOperations = 0;
            }
        }

        public static void Post(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (gate)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            lock (gate)
            {
                timers.Add(new Timer { Due = clock.Elapsed + interval, Interval = interval, Callback = callback });
                Monitor.PulseAll(gate);
            }
        }

        public static void Invoke(Action action)
        {
            // While the loop is not started, the action runs at once on the calling thread. On a
            // device the main looper is already running, and an action given to
            // Device.BeginInvokeOnMainThread waits in its queue.
            if (IsUiThread || !IsRunning)
            {
                action();
                return;
            }
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // true once nothing is queued or running, no 'async void' handler is still going (unless it waits on an
        // open alert, which only the host can answer) and no timer falls due, for 'quiet' on end
        public static bool WaitIdle(TimeSpan timeout, TimeSpan quiet)
        {
            if (IsUiThread) throw new InvalidOperationException("WaitIdle waits for the UI thread; it cannot run on it.");
            var deadline = clock.Elapsed + timeout;
            lock (gate)
            {
                while (true)
                {
                    var now = clock.Elapsed;
                    bool idle = queue.Count == 0 && !busy
                        && (Volatile.Read(ref pendingOperations) <= 0 || AlertQueue.HasOpen)
                        && now - lastActivity >= quiet
                        && !timers.Any(t => t.Due <= now + quiet);
                    if (idle) return true;
                    if (now >= deadline) return false;
                    Monitor.Wait(gate, 10);
                }
            }
        }

        static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            while (true)
            {
                Action next = null;
                lock (gate)
                {
                    while (next == null)
                    {
                        if (stopping) return;
                        var now = clock.Elapsed;
                        if (queue.Count > 0)
                        {
                            next = queue.Dequeue();
                            break;
                        }
                        var timer = timers.OrderBy(t => t.Due).FirstOrDefault();
                        if (timer != null && timer.Due <= now)
                        {
                            timers.Remove(timer);
                            next = () => RunTimer(timer);
                            break;
                        }
                        int wait = timer == null ? Timeout.Infinite : Math.Max(1, (int)Math.Ceiling((timer.Due - now).TotalMilliseconds));
                        Monitor.Wait(gate, wait);
                    }
                    busy = true;
                }
                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    // An exception from a posted action or a timer is reported here, and the loop
                    // goes on with the next item. On Android an exception left unhandled on the
                    // main looper ends the app.
                    Report(ex);
                }
                finally
                {
                    lock (gate)
                    {
                        busy = false;
                        lastActivity = clock.Elapsed;
                        Monitor.PulseAll(gate);
                    }
                }
            }
        }

        static void RunTimer(Timer timer)
        {
            if (!timer.Callback()) return;
            lock (gate)
            {
                timer.Due = clock.Elapsed + timer.Interval;
                timers.Add(timer);
            }
        }

        internal static void Report(Exception ex)
        {
            var handler = UnhandledException;
            if (handler != null) handler(ex);
            else Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
        }
    }
}
