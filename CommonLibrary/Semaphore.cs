namespace CommonLibrary
{
    using System;
    using System.Threading;

    /// <summary>
    /// A counting semaphore: at most the given number of holders pass WaitOne at once.
    /// </summary>
    public class Semaphore : IDisposable
    {
        private readonly SemaphoreSlim semaphore;

        public Semaphore(int count)
        {
            this.semaphore = new SemaphoreSlim(count);
        }

        public void WaitOne()
        {
            this.semaphore.Wait();
        }

        public void Release()
        {
            this.semaphore.Release();
        }

        public void Dispose()
        {
            this.semaphore.Dispose();
        }
    }
}
