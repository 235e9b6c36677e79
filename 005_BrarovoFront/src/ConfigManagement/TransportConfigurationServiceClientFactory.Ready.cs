/*
 * Polls the front once a second until an external operation named CloudApiCall of the service
 * CloudApiOut is registered.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;

namespace Brarovo.Front.ConfigManagement
{
    public sealed partial class TransportConfigurationServiceClientFactory
    {
        /// <summary>Ждёт, пока облачный коннектор зарегистрирует на фронте свою внешнюю операцию.</summary>
        /// <param name="token">Токен отмены.</param>
        private static async Task EnsureClientReadyAsync(CancellationToken token)
        {
            while (!PluginContext.Operations.GetExternalOperations().Any(op => op.serviceName == "CloudApiOut" && op.name == "CloudApiCall"))
            {
                // The token also cancels the delay, so cancelling ends the loop by throwing
                // instead of waiting forever.
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
        }
    }
}
