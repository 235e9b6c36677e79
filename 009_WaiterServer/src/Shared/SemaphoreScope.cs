/*
 * Turns a SemaphoreSlim slot into a disposable: Enter waits asynchronously for the slot and only
 * then builds the scope, whose Dispose releases it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WaiterServer.Shared
{
    /// <summary>
    /// Holds a semaphore slot until disposed: <c>using (await SemaphoreScope.Enter(semaphore))</c>.
    /// </summary>
    public sealed class SemaphoreScope : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;

        private SemaphoreScope(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public static async Task<SemaphoreScope> Enter(SemaphoreSlim semaphore)
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            return new SemaphoreScope(semaphore);
        }

        /// <summary>
        /// Disposing twice releases twice, so each scope must be disposed only once.
        /// </summary>
        public void Dispose()
        {
            _semaphore.Release();
        }
    }
}
