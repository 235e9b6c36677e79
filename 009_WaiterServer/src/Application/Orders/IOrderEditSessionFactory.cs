/*
 * Contract that makes an edit session for one plugin order under the given credentials.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Application.Extensions;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;

namespace WaiterServer.Application.Orders
{
    public interface IOrderEditSessionFactory
    {
        IOrderEditSession Create(PluginOrder order, ICredentials credentials);
    }
}
