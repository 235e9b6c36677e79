using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Domain.Models;
using Brarovo.Front.Api.Data.Brd;
using WaiterServer.Infrastructure;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Application.FiscalCheque;

namespace WaiterServer.Application.Orders
{
    public interface IOrderEditorFactory
    {
        IOrderEditor Create(PluginOrder order, ICredentials credentials);
    }
}
