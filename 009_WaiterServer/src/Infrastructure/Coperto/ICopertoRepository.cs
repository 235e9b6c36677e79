/*
 * Exposes a CopertoConfiguration through a get-only property, so consumers of this contract can
 * read the configuration but cannot replace it.
 */
using Waiter.Shared.Domain;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Network.DTO.Preview;
using Waiter.Shared.Utils;
using WaiterServer.Application.Services.ConfigServices;
using WaiterServer.Domain.Services;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.WebServices.HTTP.WebServer;

namespace WaiterServer.Infrastructure.Coperto
{
    public interface ICopertoRepository
    {
        CopertoConfiguration CopertoConfiguration { get; }
    }
}
