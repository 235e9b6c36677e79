/*
 * Backs the version-1 loyalty controller: an order is first found by id, then the PluginOrder is
 * passed to the asynchronous calls for combos, client loyalty, payment limits and linking or
 * unlinking a client.
 */
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Extensions.DependencyInjection;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Exceptions;
using WaiterServer.Application.ExternalLoyalty.Datastructs;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Infrastructure.Servers.ExternalLoyalty;
using Waiter.Shared.Domain.ComboAggregate;
using System.Collections.Generic;
using WaiterServer.Infrastructure;
using WaiterServer.Domain.Models;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Loyalty
{
    public interface ILoyaltyControllerV1Service
    {
        /// <summary>
        /// The only synchronous member; the others all take the PluginOrder it returns.
        /// </summary>
        PluginOrder TryGetOrder(Guid id);

        Task<IReadOnlyList<ComboCategory>> GetComboForOrder(PluginOrder pluginOrder);
        Task<ClientLoyalty> GetClientLoyalty(PluginOrder order);
        Task<PaymentLimitsResponseDto> GetPaymentLimits(PluginOrder order);
        /// <summary>
        /// Linking and unlinking both take the caller's credentials; linking by a string value
        /// returns a ClientLoyalty, while unlinking returns nothing.
        /// </summary>
        Task<ClientLoyalty> LinkClient(PluginOrder order, string value, Brarovo.Front.Api.Data.Security.ICredentials credentials);
        Task UnlinkClient(PluginOrder order, Brarovo.Front.Api.Data.Security.ICredentials credentials);
    }
}
