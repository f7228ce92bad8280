/*
 * Runs an async action only when no other run is in progress, returning false at once instead of
 * waiting. A lock covers both the disposed flag and the zero-timeout semaphore take, so no run can
 * start once Dispose has set the flag. Dispose then waits for any active run to finish before
 * disposing the semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxveZa.Core
{
    /// <summary>
    /// Single-flight guard: a run is skipped while another one is in progress.
    /// </summary>
    public sealed class SingleFlightGate : IDisposable
    {
        private readonly object sync = new object();
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private bool disposed;

        public async Task<bool> TryRunAsync(Func<Task> action, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            lock (sync)
            {
                // Wait(0) tries to take the semaphore without blocking; an already cancelled token
                // throws OperationCanceledException instead of returning false.
                if (disposed || !semaphore.Wait(0, cancellationToken))
                {
                    return false;
                }
            }

            try
            {
                await action().ConfigureAwait(false);
                return true;
            }
            finally
            {
                semaphore.Release();
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
            }
            semaphore.Wait();
            semaphore.Release();
            semaphore.Dispose();
        }
    }
}
