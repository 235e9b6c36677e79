// Stands in for the front's plug-in API: restaurant settings, sections and tables, reserves and banquets,
// user roles, past (closed) orders and discount types that WaiterServer (009) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        /// <summary>The hall plan drawn for the section, or null.</summary>
        ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section);
        IReadOnlyList<IReserve> GetReserves();
        /// <exception cref="EntityNotFoundException">No such reserve.</exception>
        IReserve GetReserveById(Guid reserveId);
        IReadOnlyList<IRole> GetUserRoles(IUser user);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        /// <summary>Orders closed (or deleted, storned) between from and to, optionally of one cash register only.</summary>
        IReadOnlyList<IPastOrder> GetPastOrders(Guid? cashRegisterId, DateTime from, DateTime to, bool includeDeleted);
    }

    public partial interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public enum ServiceMode { Hall, FastFood }

    public enum OrderTypeFillRequirement { NotRequired = 0, Required = 1, RequiredForDelivery = 2 }

    public partial interface ITerminalsGroup
    {
        int MaxCourseNumber { get; }
        bool ServicePrintOnOrderExit { get; }
        ServiceMode ServiceMode { get; }
        bool IsTabMode { get; }
    }

    public partial interface IRestaurant
    {
        string DepartmentCode { get; }
        /// <summary>Names the restaurant gives its courses, by course number.</summary>
        IReadOnlyDictionary<int, string> CourseCustomNames { get; }
        OrderTypeFillRequirement OrderTypeFillRequirements { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public partial interface IRestaurantSection
    {
        IReadOnlyList<ITable> Tables { get; }
        ITerminalsGroup TerminalsGroup { get; }
        bool OrderItemCommentsEnabled { get; }
        bool KitchenCoursesEnabled { get; }
    }

    public interface ISectionSchema
    {
        IReadOnlyList<ITableElement> TableElements { get; }
    }

    public interface ITableElement
    {
        ITable Table { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public enum ReserveStatus { New, Started, Closed }

    /// <summary>A table reserve or a banquet.</summary>
    public partial interface IReserve
    {
        Guid Id { get; }
        ReserveStatus Status { get; }
        int GuestsCount { get; }
        IReadOnlyList<ITable> Tables { get; }
        IClient Client { get; }
        /// <summary>The order the reserve was activated into, or null.</summary>
        IOrder Order { get; }
        bool IsBanquet { get; }
        DateTime EstimatedStartTime { get; }
        TimeSpan Duration { get; }
        string ActivityType { get; }
        string Comment { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IRole
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    /// <summary>A closed order as the front's order history keeps it.</summary>
    public interface IPastOrder
    {
        Guid Id { get; }
        DateTime CloseTime { get; }
        bool Deleted { get; }
        bool Storned { get; }
        IUser Waiter { get; }
        IReadOnlyList<IPastOrderItem> Items { get; }
    }

    public interface IPastOrderItem
    {
        decimal SumWithDiscounts { get; }
    }

    public enum OrderItemCourse { Vip = 0, MainCourse = 1, Second = 2, Third = 3, Fourth = 4 }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool CanApplyManually { get; }
        bool DiscountByFlexibleSum { get; }
        /// <summary>Percent off the order's sum (ignored for a flexible sum discount).</summary>
        decimal Percent { get; }
    }
}


namespace Brarovo.Front.Api.Host
{
    public partial class Restaurant
    {
        // As a restaurant: its code and course names; as a section: its tables and settings.
        public string DepartmentCode { get; set; }
        public Dictionary<int, string> CourseCustomNames { get; set; } = new Dictionary<int, string>();
        IReadOnlyDictionary<int, string> IRestaurant.CourseCustomNames => CourseCustomNames;
        public OrderTypeFillRequirement OrderTypeFillRequirements { get; set; }
        public bool OrderItemCommentsEnabled { get; set; } = true;
        public bool KitchenCoursesEnabled { get; set; } = true;
        [JsonIgnore] public List<ITable> TableList { get; set; } = new List<ITable>();
        [JsonIgnore] public ITerminalsGroup TerminalsGroup { get; set; }
        IReadOnlyList<ITable> IRestaurantSection.Tables => TableList;
    }

    public partial class TerminalsGroup
    {
        public int MaxCourseNumber { get; set; } = 4;
        public bool ServicePrintOnOrderExit { get; set; }
        public ServiceMode ServiceMode { get; set; }
        public bool IsTabMode { get; set; }
    }

    public partial class User
    {
        public List<string> Roles { get; set; } = new List<string>();
    }

    public sealed class Role : IRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public partial class Reserve : IReserve
    {
        public Guid Id { get; set; }
        public ReserveStatus Status { get; set; }
        /// <summary>Start relative to the moment the data file is read.</summary>
        public double StartInMinutes { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public int GuestsCount { get; set; }
        public List<Guid> TableIds { get; set; } = new List<Guid>();
        public Guid? ClientId { get; set; }
        public Guid? OrderId { get; set; }
        public bool IsBanquet { get; set; }
        public string ActivityType { get; set; }
        public string Comment { get; set; }
        [JsonIgnore] public IReadOnlyList<ITable> Tables { get; set; }
        [JsonIgnore] public IClient Client { get; set; }
        [JsonIgnore] public IOrder Order => OrderId == null ? null : Host.Operations.TryGetOrderById(OrderId.Value);
        [JsonIgnore] internal InMemoryHost Host { get; set; }
    }

    public sealed class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
        public bool IsActive { get; set; } = true;
        public bool CanApplyManually { get; set; } = true;
        public bool DiscountByFlexibleSum { get; set; }
        public decimal Percent { get; set; }
    }

    public sealed class PastOrder : IPastOrder, IPastOrderItem
    {
        public Guid Id { get; set; }
        public DateTime CloseTime { get; set; }
        public bool Deleted { get; set; }
        public bool Storned { get; set; }
        public IUser Waiter { get; set; }
        public decimal SumWithDiscounts { get; set; }
        // The history keeps the order's sum to pay as its one item.
        public IReadOnlyList<IPastOrderItem> Items => new IPastOrderItem[] { this };
    }

    public partial class InMemoryHost
    {
        private List<Restaurant> _sections;

        /// <summary>The data file as read.</summary>
        internal JObject Data { get; }

        /// <summary>The sections of the tables, each with its tables and the terminals group.</summary>
        internal IReadOnlyList<Restaurant> Sections
        {
            get
            {
                lock (Sync)
                    return _sections ?? (_sections = Tables.GroupBy(t => (Restaurant)t.Section).Select(g =>
                    {
                        g.Key.TableList = g.ToList<ITable>();
                        g.Key.TerminalsGroup = TerminalsGroup;
                        return g.Key;
                    }).ToList());
            }
        }

        private List<Reserve> _reserves;
        private List<DiscountType> _discountTypes;

        /// <summary>The reserves of the data file (read on first use).</summary>
        internal IReadOnlyList<Reserve> ReserveList
        {
            get
            {
                lock (Sync)
                    return _reserves ?? (_reserves = (Data["reserves"]?.ToObject<List<Reserve>>() ?? new List<Reserve>()).Select(r =>
                    {
                        r.EstimatedStartTime = DateTime.Now.AddMinutes(r.StartInMinutes);
                        r.Tables = r.TableIds.Select(id => (ITable)Tables.First(t => t.Id == id)).ToList();
                        r.Client = r.ClientId == null ? null : GetClient(r.ClientId.Value);
                        r.Host = this;
                        return r;
                    }).ToList());
            }
        }

        internal IReadOnlyList<DiscountType> DiscountTypes =>
            _discountTypes ?? (_discountTypes = Data["discountTypes"]?.ToObject<List<DiscountType>>() ?? new List<DiscountType>());

        /// <summary>Stores the reserve's changed copy (the front's reserve screen) and fires ReserveChanged.</summary>
        public IReserve ChangeReserve(Guid reserveId, Action<Reserve> change)
        {
            var changed = ReserveList.FirstOrDefault(r => r.Id == reserveId) ?? throw new EntityNotFoundException($"Reserve {reserveId} not found");
            lock (Sync) change(changed);
            Notifications.ReserveChanged.Fire(new EntityChangedEventArgs<IReserve>(
                changed.Status == ReserveStatus.Closed ? EntityEventType.Removed : EntityEventType.Updated, changed));
            return changed;
        }
    }

    public partial class NotificationService
    {
        public Notification<EntityChangedEventArgs<IReserve>> ReserveChanged { get; } = new Notification<EntityChangedEventArgs<IReserve>>();
        IObservable<EntityChangedEventArgs<IReserve>> INotificationService.ReserveChanged => ReserveChanged;
    }

    public partial class OperationService
    {
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => _host.Sections;

        // The in-memory front draws no hall plans: sections list their tables themselves.
        public ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section) => null;

        public IReadOnlyList<IReserve> GetReserves()
        {
            return _host.ReserveList;
        }

        public IReserve GetReserveById(Guid reserveId) =>
            _host.ReserveList.FirstOrDefault(r => r.Id == reserveId) ?? throw new EntityNotFoundException($"Reserve {reserveId} not found");

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _host.DiscountTypes;

        /// <summary>
        /// Roles are kept as plain names in this stub, so every role comes back with Guid.Empty as
        /// its id and ids cannot tell roles apart.
        /// </summary>
        public IReadOnlyList<IRole> GetUserRoles(IUser user) =>
            ((User)GetUserById(user.Id)).Roles.Select(name => (IRole)new Role { Id = Guid.Empty, Name = name }).ToList();

        /// <summary>
        /// Unlike the interface, this stub ignores cashRegisterId and returns the orders of every
        /// cash register. Storned is never set here, so it is always false.
        /// </summary>
        public IReadOnlyList<IPastOrder> GetPastOrders(Guid? cashRegisterId, DateTime from, DateTime to, bool includeDeleted) =>
            GetOrders(includeDeleted).Where(o => o.CloseTime >= from && o.CloseTime < to && (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted))
                .Select(o => (IPastOrder)new PastOrder { Id = o.Id, CloseTime = o.CloseTime.Value, Deleted = o.Status == OrderStatus.Deleted, Waiter = o.Waiter, SumWithDiscounts = o.ResultSum })
                .ToList();
    }
}
