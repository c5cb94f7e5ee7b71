// Stand-in for Silverlight's System.Windows.Threading.Dispatcher (phone platform stand-in):
// one UI queue that the host runs on its own thread.
namespace System.Windows.Threading
{
    using System.Collections.Concurrent;
    using System.Threading;

    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private Thread thread;

        public bool CheckAccess()
        {
            return this.thread == null || this.thread == Thread.CurrentThread;
        }

        public void BeginInvoke(Action action)
        {
            this.queue.Add(action);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            this.queue.Add(() => method.DynamicInvoke(args));
        }

        /// <summary>Runs queued work on the calling thread until the timeout passes with nothing queued (host side).</summary>
        public bool RunPending(TimeSpan idle)
        {
            this.thread = Thread.CurrentThread;
            bool ran = false;
            Action action;
            while (this.queue.TryTake(out action, idle))
            {
                action();
                ran = true;
            }
            return ran;
        }
    }
}
