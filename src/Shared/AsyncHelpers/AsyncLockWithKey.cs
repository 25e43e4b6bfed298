/*
 * Serialises async work per string key with one SemaphoreSlim per key, which is created on first
 * use and removed when its last user leaves, so the dictionary holds only keys that are in use. A
 * count of users per key, kept under a lock on the dictionary, decides when to remove an entry,
 * and waiters count as users so the semaphore outlives their wait.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// One holder at a time per key; holders of other keys do not wait. With logging, a wait for a
    /// held key is logged.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();
        private readonly bool _logging;

        public AsyncLockWithKey(bool logging = false)
        {
            _logging = logging;
        }

        public Task<IDisposable> WriterLockAsync(string key) => LockAsync(key, CancellationToken.None);

        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            SemaphoreSlim semaphore;
            lock (_locks)
            {
                // Users counts holders and waiters together, so one holder with two waiters gives
                // 3, and the entry is removed only when the last of them leaves.
                var entry = _locks.TryGetValue(key, out var held) ? held : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
                _locks[key] = (entry.Semaphore, entry.Users + 1);
                semaphore = entry.Semaphore;
            }
            // CurrentCount is read outside the dictionary lock, so the log line shows the state at
            // one moment only.
            if (_logging && semaphore.CurrentCount == 0)
                ApplicationLog.WriteInfo($"Waiting for the lock of {key}.");
            try
            {
                await semaphore.WaitAsync(cancellationToken);
            }
            catch
            {
                // A waiter that fails or is cancelled never acquired the semaphore, so it only
                // lowers the user count and must not call Release.
                Leave(key);
                throw;
            }
            return new ActionDisposable(() =>
            {
                // The semaphore is released before the count drops, so the entry still exists for
                // any waiter that wakes up.
                semaphore.Release();
                Leave(key);
            });
        }

        private void Leave(string key)
        {
            lock (_locks)
            {
                var entry = _locks[key];
                if (entry.Users == 1)
                    _locks.Remove(key);
                else
                    _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }

    /// <summary>
    /// Runs the given action each time Dispose is called.
    /// </summary>
    public class ActionDisposable : IDisposable
    {
        private readonly Action _action;

        public ActionDisposable(Action action) => _action = action;

        public void Dispose() => _action();
    }
}
