/*
 * Creates configuration clients only when the host terminal group has a main terminal. Otherwise
 * it throws NotSupportedException before anything is awaited. After that it awaits
 * EnsureClientReadyAsync with the caller's token and then builds the client.
 */
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.ConfigManagement.Common;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>Фабрика клиентских сервисов для конфигурации плагинов.</summary>
    public sealed partial class TransportConfigurationServiceClientFactory : IConfigurationServiceClientFactory
    {
        /// <inheritdoc />
        public async Task<IConfigurationServiceClient> CreateClientAsync(CancellationToken token = default)
        {
            var hostTerminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            if (hostTerminalsGroup.MainTerminal == null)
            {
                throw new System.NotSupportedException(
                    "There is no main terminal in group. Remote plugin configuration is not supported in this case.");
            }

            await EnsureClientReadyAsync(token);
            // Each call returns a new client that subscribes to a static event, so the caller must
            // dispose it.
            return new TransportConfigurationServiceClient();
        }
    }
}
