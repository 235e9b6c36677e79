// The other halves of the SelfHost partial classes: the fields their constructors set and the
// IPrincipal members the principals lack.
using System.Security.Principal;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;

namespace WaiterServer.SelfHost.WebAdmin.Controllers
{
    public partial class IndexController
    {
        /// <summary>
        /// Readonly: assigned once in the constructor and never replaced afterwards; the same holds
        /// for each IOperationService field below.
        /// </summary>
        private readonly IOperationService _operationService;
    }
}

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Restaurant
{
    public partial class OutOfStockListV1Controller
    {
        private readonly IOperationService _operationService;
    }

    public partial class RestaurantController
    {
        private readonly IOperationService _operationService;
    }
}

namespace WaiterServer.SelfHost.WebApi.Controllers.V1
{
    public partial class UserController
    {
        private readonly IOperationService _operationService;
    }
}

namespace WaiterServer.SelfHost.WebApi.Controllers.V2.OrdersAggregate
{
    public partial class OrdersControllerV2Service
    {
        /// <summary>
        /// A service class rather than a controller, but it holds the same readonly field.
        /// </summary>
        private readonly IOperationService _operationService;
    }
}

namespace WaiterServer.SelfHost.WebApi.Controllers.V2
{
    public partial class PaymentV2Controller
    {
        private readonly IOperationService _operationService;
    }

    public partial class ReserveV2Controller
    {
        private readonly IOperationService _operationService;
    }

    public partial class BanquetV2Controller
    {
        private readonly IOperationService _operationService;
    }
}

namespace WaiterServer.SelfHost.WebApi.Middlewares.Security
{
    public partial class FrontUserPrincipal
    {
        private readonly IOperationService _operationService;
        /// <summary>
        /// Unlike the service field above it, this one is mutable and nullable, so it is null until
        /// something assigns it after construction.
        /// </summary>
        private ICredentials? _credentials;

        /// <summary>
        /// A waiter's rights are its Permissions; the principal carries no roles.
        /// </summary>
        public bool IsInRole(string role) => false;
    }

    public partial class SignalRPrincipal
    {
        /// <summary>
        /// Always false for every role name, so any authorization that asks for a role never admits
        /// a SignalR connection's principal; what such a connection may do cannot be expressed
        /// through roles.
        /// </summary>
        public bool IsInRole(string role) => false;
    }

    public partial class FrontUserAuthenticationHandler
    {
        /// <summary>
        /// Readonly like the other fields here, and of the same service type as
        /// FrontUserPrincipal's field.
        /// </summary>
        private readonly IOperationService _operationService;
    }
}
