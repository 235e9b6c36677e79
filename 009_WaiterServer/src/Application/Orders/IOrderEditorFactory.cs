/*
 * Contract that makes an editor for a plugin order under given credentials.
 */
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.Orders
{
    public interface IOrderEditorFactory
    {
        IOrderEditor Create(PluginOrder order, ICredentials credentials);
    }
}
