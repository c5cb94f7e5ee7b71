// Stand-in for Silverlight's System.Windows.Threading.Dispatcher and DispatcherTimer: one UI queue the host runs on its thread (phone platform stand-in).
namespace System.Windows.Threading
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    public partial class Dispatcher
    {
        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        private readonly Stopwatch clock = Stopwatch.StartNew();

        internal TimeSpan Now
        {
            get { return this.clock.Elapsed; }
        }

        /// <summary>
        /// Returns nothing in this stub, unlike Silverlight, whose BeginInvoke gives back a
        /// DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            lock (this.gate)
            {
                this.queue.Enqueue(action);
                Monitor.PulseAll(this.gate);
            }
        }

        /// <summary>Runs queued work and due timers on the calling thread until nothing was queued for <paramref name="idle"/> (host side).</summary>
        public bool RunPending(TimeSpan idle)
        {
            bool ran = false;
            TimeSpan idleSince = this.Now;
            while (this.Now - idleSince < idle)
            {
                if (this.RunOne(idleSince + idle - this.Now))
                {
                    ran = true;
                    idleSince = this.Now;
                }
            }

            return ran;
        }

        /// <summary>Runs queued work and due timers until <paramref name="done"/> answers true or the timeout passes (host side).</summary>
        public bool RunUntil(Func<bool> done, TimeSpan timeout)
        {
            TimeSpan end = timeout == Timeout.InfiniteTimeSpan ? TimeSpan.MaxValue : this.Now + timeout;
            while (!done())
            {
                if (this.Now >= end)
                {
                    return false;
                }

                this.RunOne(TimeSpan.FromMilliseconds(20));
            }

            return true;
        }

        internal void AddTimer(DispatcherTimer timer)
        {
            lock (this.gate)
            {
                this.timers.Remove(timer);
                this.timers.Add(timer);
                Monitor.PulseAll(this.gate);
            }
        }

        internal void RemoveTimer(DispatcherTimer timer)
        {
            lock (this.gate)
            {
                this.timers.Remove(timer);
            }
        }

        /// <summary>Runs one queued item or one due timer, waiting at most <paramref name="wait"/>; true when queued work ran.</summary>
        private bool RunOne(TimeSpan wait)
        {
            Action action = null;
            DispatcherTimer due = null;
            lock (this.gate)
            {
                while (this.queue.Count == 0)
                {
                    TimeSpan now = this.Now;
                    TimeSpan next = TimeSpan.MaxValue;
                    foreach (DispatcherTimer timer in this.timers)
                    {
                        if (timer.Due <= now)
                        {
                            due = timer;
                            break;
                        }

                        next = timer.Due < next ? timer.Due : next;
                    }

                    if (due != null || wait <= TimeSpan.Zero)
                    {
                        break;
                    }

                    TimeSpan sleep = next - now < wait ? next - now : wait;
                    Monitor.Wait(this.gate, sleep);
                    wait -= this.Now - now;
                }

                if (due == null && this.queue.Count > 0)
                {
                    action = this.queue.Dequeue();
                }
                else if (due != null)
                {
                    due.Due = this.Now + due.Interval;
                }
            }

            if (action != null)
            {
                this.Invoke(action);
                return true;
            }

            if (due != null)
            {
                this.Invoke(due.RaiseTick);
            }

            return false;
        }

        /// <summary>Work that throws goes to Application.UnhandledException, as on the phone; unhandled, it ends the run.</summary>
        private void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Exception error = e is Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                if (!Application.RaiseUnhandledException(error))
                {
                    throw;
                }
            }
        }
    }

    public partial class DispatcherTimer
    {
        public event EventHandler Tick;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        internal TimeSpan Due { get; set; }

        public void Start()
        {
            Dispatcher dispatcher = Deployment.Current.Dispatcher;
            this.Due = dispatcher.Now + this.Interval;
            this.IsEnabled = true;
            dispatcher.AddTimer(this);
        }

        public void Stop()
        {
            this.IsEnabled = false;
            Deployment.Current.Dispatcher.RemoveTimer(this);
        }

        internal void RaiseTick()
        {
            EventHandler handler = this.Tick;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
