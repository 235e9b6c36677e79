using System.Threading;

namespace WaiterServer.Application.PersonalSales
{
    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// Releasing a semaphore that is already at its maximum count does nothing here, where
        /// Release alone would throw SemaphoreFullException.
        /// </summary>
        public static void SafeRelease(this SemaphoreSlim semaphoreSlim)
        {
            try
            {
                semaphoreSlim.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }
}
