/*
 * Plain data types that describe the restaurant's setup for the waiter's app: tables grouped into
 * sections and bookings, wallets, discounts, the terminal, the connect QR, the region and the
 * configuration. Sections and bookings hold Table objects in lists, and one table may appear in
 * both. RestaurantRegion reads every format value from the one CultureInfo it holds.
 * RestaurantConfiguration is a settable bag of switches and lists, and its collections start
 * empty.
 */
using System.Globalization;
using Brarovo.Front.Api.Data.Brd;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Enums;

namespace Waiter.Shared.Domain
{
    public class Table
    {
        /// <summary>
        /// Id and Number are fixed here; only Name can be set after construction.
        /// </summary>
        public Table(Guid id, int number)
        {
            Id = id;
            Number = number;
        }

        public Guid Id { get; }
        public int Number { get; }

        /// <summary>Null when the table has no name of its own; the app then shows the number.</summary>
        public string Name { get; set; }
    }

    public class Section
    {
        public Section(Guid id, string name, List<Table> tables)
        {
            Id = id;
            Name = name;
            // The caller's list is kept as it is, not copied, so later changes to that list show
            // in Tables.
            Tables = tables;
        }

        public Guid Id { get; }
        public string Name { get; }
        public List<Table> Tables { get; }
        /// <summary>
        /// These per-section switches start false until set.
        /// </summary>
        public bool OrderItemCommentsEnabled { get; set; }
        public bool KitchenCoursesEnabled { get; set; }
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
    }

    public class Booking
    {
        public Booking(Guid id, List<Table> tables)
        {
            Id = id;
            // As with Section, the list is stored by reference.
            Tables = tables;
        }

        public Guid Id { get; }
        public List<Table> Tables { get; }
        public DateTime EstimatedStartTime { get; set; }
        public int GuestsCount { get; set; }
        public TimeSpan Duration { get; set; }
        public ReserveStatus Status { get; set; }
        /// <summary>Null while the booking has no order.</summary>
        public Guid? OrderId { get; set; }
        public bool IsBanquet { get; set; }
        public string ActivityType { get; set; }
        public string Comment { get; set; }
    }

    public record ClientWallet(Guid Id, string Name, decimal Balance);

    public record Discount(Guid Id, string Name, bool IsActive, bool CanApplyManually, bool DiscountByFlexibleSum);

    public record Terminal(string CompanyName, string TerminalsGroupName);

    /// <summary>Addresses the waiter's app connects to; shown to the app as a QR code.</summary>
    public record ConnectQr(List<Uri> Uris)
    {
        /// <summary>
        /// The scheme is always http. UriBuilder throws when the port is outside its allowed range.
        /// </summary>
        public static Uri CreateUri(string address, int port) => new UriBuilder(Uri.UriSchemeHttp, address, port).Uri;
    }

    /// <summary>The restaurant's culture: language, number and money formats of the app.</summary>
    public class RestaurantRegion
    {
        public RestaurantRegion(CultureInfo culture)
        {
            // A null culture is refused here, so the derived properties below can read Culture
            // without null checks.
            Culture = culture ?? throw new ArgumentNullException(nameof(culture));
        }

        /// <summary>Throws <see cref="CultureNotFoundException"/> for an unknown culture name.</summary>
        public RestaurantRegion(string cultureName) : this(CultureInfo.GetCultureInfo(cultureName)) { }

        /// <summary>
        /// JSON carries Name and the other derived values, not the CultureInfo object itself.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public CultureInfo Culture { get; }

        public string Name => Culture.Name;
        public string CurrencySymbol => Culture.NumberFormat.CurrencySymbol;
        /// <summary>
        /// Each read goes to the culture at that moment, so a culture with two currency decimals
        /// gives 2 here.
        /// </summary>
        public int CurrencyDecimalDigits => Culture.NumberFormat.CurrencyDecimalDigits;
        public bool IsRightToLeft => Culture.TextInfo.IsRightToLeft;
    }

    /// <summary>Which order types the app must ask for; flags, the front's level n maps to 2^n.</summary>
    [Flags]
    public enum OrderTypeRequirement
    {
        /// <summary>
        /// Values combine, so Required | RequiredForDelivery is 6. None (0) sets no flag.
        /// </summary>
        None = 0,
        NotRequired = 1,
        Required = 2,
        RequiredForDelivery = 4
    }

    public class RestaurantConfiguration
    {
        public bool IsLoyaltyPlantEnabled { get; set; }
        public string BrarovoName { get; set; }
        public Guid DepartmentId { get; set; }
        public Version FrontVersion { get; set; }
        public Version PluginVersion { get; set; }
        public bool RequestEstimatedNumberOfGuests { get; set; }
        public RestaurantRegion Region { get; set; }
        public bool IsCardOnEntryEnabled { get; set; }
        public CheckinReaderType CheckinReaderType { get; set; }
        public int MaxCourseNumber { get; set; }
        public bool ServicePrintOnOrderExit { get; set; }
        public OrderTypeRequirement OrderTypeRequirement { get; set; }
        /// <summary>
        /// OrderTypes starts as an empty list, so adding to it needs no null check.
        /// </summary>
        public List<OrderType> OrderTypes { get; set; } = new();
        public bool DoNotLeaveOrderAfterPrinting { get; set; }
        public string UriForWebViewInApp { get; set; }
        /// <summary>
        /// Nullable, so "not set" is kept apart from Guid.Empty.
        /// </summary>
        public Guid? DefaultDish { get; set; }
        public bool IsFastFoodMode { get; set; }
        public string DepartmentCode { get; set; }
        public bool IsTabMode { get; set; }
        /// <summary>
        /// A course with no entry here has no custom name in this map.
        /// </summary>
        public Dictionary<CourseNumber, string> CustomCourseNames { get; set; } = new();
        public bool ExternalOrdersFilterEnabled { get; set; }
        public bool OnlineMarkingCodeVerificationEnabled { get; set; }
        public bool CashPaymentTypesEnabled { get; set; }
        public bool FoodPairingsEnabled { get; set; }
        public bool OutOfStockListEditingEnabled { get; set; }
    }
}
