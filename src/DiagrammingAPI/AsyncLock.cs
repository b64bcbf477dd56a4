using System;
using System.Threading;
using System.Threading.Tasks;

namespace DiagrammingAPI
{
    /// <summary>
    /// Mutual exclusion that can be awaited or waited on with .Result. The lock is not reentrant,
    /// and the task that LockAsync returns completes without the caller's synchronization context.
    /// </summary>
    internal sealed class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly IDisposable _releaser;

        public AsyncLock()
        {
            _releaser = new Releaser(this);
        }

        /// <summary>
        /// The returned object releases the lock when it is disposed.
        /// </summary>
        public Task<IDisposable> LockAsync()
        {
            Task wait = _semaphore.WaitAsync();
            if (wait.IsCompleted)
            {
                return Task.FromResult(_releaser);
            }
            return wait.ContinueWith((t) => _releaser, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }

        private sealed class Releaser : IDisposable
        {
            private readonly AsyncLock _owner;

            public Releaser(AsyncLock owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner._semaphore.Release();
            }
        }
    }
}
