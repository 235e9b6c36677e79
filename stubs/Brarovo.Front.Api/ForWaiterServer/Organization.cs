// Stands in for the front's plug-in API: the organisation, users and settings members WaiterServer (009) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IUser> GetUsers(bool includeEmployees = true);
        /// <exception cref="EntityNotFoundException">No such user.</exception>
        IUser GetUserById(Guid userId);
        IUser TryGetUserById(Guid userId);
        IUser GetUser(ICredentials credentials);
        /// <summary>Whether the user holds the front permission with this code.</summary>
        bool CheckPermission(IUser user, string permissionCode, ITerminal terminal = null);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        /// <summary>The open cafe session of the cash register, or null.</summary>
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
        /// <summary>Runs the callback with the front's view manager (the front shows the popups).</summary>
        void TryExecuteUiOperation(Action<IViewManager> callback);
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public static class ReadOnlyListExtensions
    {
        public static IReadOnlyList<T> AsReadOnlyList<T>(this IEnumerable<T> source) => source as IReadOnlyList<T> ?? source.ToList();
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryByClient }

    public partial interface IRestaurant
    {
        Guid DepartmentId { get; }
        string CompanyName { get; }
        string LegalName { get; }
    }

    public partial interface ITerminal
    {
        /// <summary>False on a terminal where single-instance plug-ins must not run (not the group's main one).</summary>
        bool SingleInstancePluginsCompatible { get; }
    }

    public partial interface IPointOfSale
    {
        /// <summary>The fiscal register of the point of sale, or null.</summary>
        ICashRegister CashRegister { get; }
    }

    public interface ICashRegister
    {
        Guid Id { get; }
        string Name { get; }
    }

    public partial interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
        bool IsActive { get; }
        bool IsDefaultForServiceType { get; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        bool ShowOkCancelPopup(string title, string message, string okButtonText);
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public partial interface ITable
    {
        IRestaurantSection RestaurantSection { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public partial interface IUser
    {
        string Code { get; }
    }
}

namespace Brarovo.Front.Api.Host
{
    public partial class Restaurant
    {
        public Guid DepartmentId { get; set; }
        public CashRegister CashRegister { get; set; }
        ICashRegister IPointOfSale.CashRegister => CashRegister;
        public string CompanyName { get; set; }
        public string LegalName { get; set; }
        public bool SingleInstancePluginsCompatible { get; set; } = true;
        public OrderServiceTypes OrderServiceType { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDefaultForServiceType { get; set; }
    }

    public partial class Table
    {
        public IRestaurantSection RestaurantSection => Section;
    }

    public sealed class CashRegister : ICashRegister
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public partial class ConsoleViewManager
    {
        public bool ShowOkCancelPopup(string title, string message, string okButtonText) =>
            string.Equals(Ask($"[Ok/Cancel popup] {title}: {message} ({okButtonText}: y, cancel: n)"), "y", StringComparison.OrdinalIgnoreCase);
    }

    public partial class User
    {
        public string Code { get; set; }
        /// <summary>Codes of the front permissions the user holds.</summary>
        public List<string> Permissions { get; set; } = new List<string>();
    }

    public partial class OperationService
    {
        private sealed class HostTerminalSettings : IHostTerminalSettings
        {
            public bool IsMainTerminal { get; set; }
        }

        public IHostTerminalSettings GetHostTerminalSettings() =>
            new HostTerminalSettings { IsMainTerminal = _host.TerminalsGroup.MainTerminal?.Id == _host.Terminal.Id };

        /// <summary>
        /// includeEmployees is ignored in this stub: every user of the host is returned either way.
        /// </summary>
        public IReadOnlyList<IUser> GetUsers(bool includeEmployees = true) => _host.Users;

        public IUser GetUserById(Guid userId) =>
            TryGetUserById(userId) ?? throw new EntityNotFoundException($"User {userId} not found");

        public IUser TryGetUserById(Guid userId) => _host.Users.FirstOrDefault(u => u.Id == userId);

        public IUser GetUser(ICredentials credentials) =>
            (credentials as Credentials)?.User ?? throw new AuthenticationException("Credentials are not valid");

        /// <summary>
        /// The terminal argument is ignored here; only the user's own Permissions list counts, and
        /// a user of any other class has no permissions.
        /// </summary>
        public bool CheckPermission(IUser user, string permissionCode, ITerminal terminal = null) =>
            (user as User)?.Permissions.Contains(permissionCode) ?? false;

        public IReadOnlyList<IOrderType> GetOrderTypes() => _host.OrderTypes;

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister) =>
            _host.PointsOfSale.Any(p => p.CashRegister?.Id == cashRegister.Id) && _host.CafeSession?.CloseTime == null ? _host.CafeSession : null;

        public void TryExecuteUiOperation(Action<IViewManager> callback) => callback(_host.ViewManager);

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _host.PaymentTypes;
    }
}
