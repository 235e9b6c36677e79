using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;

// The missing halves of partial classes: the fields their constructors set.
namespace WaiterServer.Infrastructure.Startup
{
    public partial class OrderTypesLoggingStartup
    {
        private readonly IOperationService operationService;
    }

    public partial class PluginButtonsStartup
    {
        private readonly IOperationService operationService;
    }

    public partial class UsersStartup
    {
        private readonly IOperationService _operations;
    }
}

namespace WaiterServer.Infrastructure.Users
{
    public partial class UserRepository
    {
        private readonly IOperationService operationService;
    }
}

namespace WaiterServer.Application.FiscalCheque.Cashier
{
    public partial class V8CashierService
    {
        private readonly IOperationService _operationService;
        /// <summary>The cafe session's responsible manager, reserved as the cashier.</summary>
        private IUser _cashier;
    }
}

#if WITH_WPF
namespace WaiterServer.Infrastructure.PluginButtons
{
    public partial class QrButton
    {
        private readonly IOperationService _operationService;
    }
}
#endif
