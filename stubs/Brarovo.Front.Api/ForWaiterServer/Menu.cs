// Stands in for the front's plug-in API: the assortment (products, groups, sizes, modifiers, quick menu,
// prices, barcodes), the stop list ("out of stock") and the removal types that WaiterServer (009) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Host;
using Newtonsoft.Json;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        IProduct GetProductById(Guid productId);
        IProduct TryGetProductById(Guid productId);
        IProduct GetProductByBarcode(string barcode, bool includeDeleted);
        IReadOnlyList<IProduct> GetActiveProducts();
        IHierarchicalMenu GetHierarchicalMenu();
        IReadOnlyList<IProduct> GetChildProductsByProductGroup(IProductGroup productGroup);
        IReadOnlyList<IProductGroup> GetChildGroupsByProductGroup(IProductGroup productGroup);
        IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(IEnumerable<Guid> productIds);
        /// <summary>The product's menu picture, or null.</summary>
        byte[] TryGetProductMenuImage(IProduct product);
        IPriceCategory TryGetPriceCategoryById(Guid priceCategoryId);
        decimal GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime time);
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product);
        /// <summary>The restaurant sections whose menu holds the product.</summary>
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<IRestaurantSection> TryGetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory);
        IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifiersParamsByProduct(IProduct product);
        IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers(IProductTemplate template, IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(IProductTemplate template, IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(IProductTemplate template, IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(IProductTemplate template, IPriceCategory priceCategory);
        IReadOnlyList<IQuickMenuPage> GetQuickMenu(IRestaurantSection section, DayOfWeek dayOfWeek);

        // Stop list: the remaining amount of each product that runs out (0: out of stock).
        IReadOnlyDictionary<(IProduct Product, IProductSize Size), decimal> GetStopListProductsRemainingAmounts();
        void AddProductToStopList(IProduct product, IProductSize size, ICredentials credentials);
        void RemoveProductFromStopList(IProduct product, IProductSize size, ICredentials credentials);
        void SetStopListProductRemainingAmount(IProduct product, IProductSize size, decimal amount, ICredentials credentials);

        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
    }

    public partial interface INotificationService
    {
        /// <summary>Fires the stop list's new remaining amounts after each change.</summary>
        IObservable<IReadOnlyDictionary<(IProduct Product, IProductSize Size), decimal>> StopListProductsRemainingAmountsChanged { get; }
    }
}

namespace Brarovo.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute { }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public partial interface IProductGroup
    {
        int MenuIndex { get; }
        string BackgroundColor { get; }
    }

    public partial interface IProduct
    {
        int MenuIndex { get; }
        bool IsActive { get; }
        string Description { get; }
        decimal? FoodValueCaloricity { get; }
        decimal? FoodValueCarbohydrate { get; }
        decimal? FoodValueProtein { get; }
        decimal? FoodValueFat { get; }
        bool HasMenuImage { get; }
        IProductScale Scale { get; }
        IProductTemplate Template { get; }
        OrderItemCourse DefaultCourse { get; }
        IReadOnlyList<IBarcodeContainer> BarcodeContainers { get; }
        bool CanSetOpenPrice { get; }
        string BackgroundColor { get; }
        IOuterEconomicActivityNomenclatureCode OuterEconomicActivityNomenclatureCode { get; }
    }

    public interface IBarcodeContainer { string Barcode { get; } }
    public interface IOuterEconomicActivityNomenclatureCode { string Code { get; } bool AllowSkipMarkScan { get; } bool IsMarked { get; } }
    public interface IAllergenGroup { Guid Id { get; } string Name { get; } }

    public interface IProductScale
    {
        Guid Id { get; }
        string Name { get; }
        IProductSize DefaultSize { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
        string Name { get; }
        int MenuIndex { get; }
    }

    /// <summary>The template of templated products (one dish made of parts): scale and modifiers.</summary>
    public interface IProductTemplate
    {
        Guid Id { get; }
        string Name { get; }
        IProductScale Scale { get; }
    }

    public interface IHierarchicalMenu
    {
        IReadOnlyList<IProduct> Products { get; }
        IReadOnlyList<IProductGroup> ProductGroups { get; }
    }

    public interface IModifierAmounts
    {
        int DefaultAmount { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int FreeOfChargeAmount { get; }
    }

    public interface ISimpleModifier : IModifierAmounts
    {
        IProduct Product { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IChildModifier : ISimpleModifier
    {
        bool HideIfDefaultAmount { get; }
    }

    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IReadOnlyList<IChildModifier> Items { get; }
        int MinimumAmount { get; }
        int MaximumAmount { get; }
        int FreeOfChargeAmount { get; }
    }

    /// <summary>Amounts a templated product sets for a modifier product or a modifier group.</summary>
    public interface ITemplatedModifierParams
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        int? DefaultAmount { get; }
        int? MinimumAmount { get; }
        int? MaximumAmount { get; }
        int? FreeOfChargeAmount { get; }
    }

    public interface IQuickMenuPage
    {
        string Name { get; }
        IQuickMenuItem[,] Items { get; }
    }

    public interface IQuickMenuItem { }
    public interface IQuickMenuProductGroupItem : IQuickMenuItem { IProductGroup ProductGroup { get; } }
    public interface IQuickMenuProductItem : IQuickMenuItem { IProduct Product { get; } }
}

namespace Brarovo.Front.Api.Data.Orders
{
    /// <summary>On whom the cost of deleted printed items is written off.</summary>
    public enum RemovalTypeWriteoff : byte { None = 0, Restaurant = 1, OrderWaiter = 2, AnotherUser = 3 }

    /// <summary>A reason to delete printed items.</summary>
    public interface IRemovalType
    {
        Guid Id { get; }
        string Name { get; }
        RemovalTypeWriteoff WriteoffType { get; }
        bool CommentRequired { get; }
        bool IsActive { get; }
    }
}

namespace Brarovo.Front.Api.Host
{
    public partial class Restaurant
    {
        // As a product group: place in the menu, colour and parent group (null: a root group).
        public int MenuIndex { get; set; }
        public string BackgroundColor { get; set; }
        public Guid? ParentId { get; set; }
    }

    public partial class Product
    {
        public int MenuIndex { get; set; }
        public bool IsActive { get; set; } = true;
        public string Description { get; set; }
        public decimal? FoodValueCaloricity { get; set; }
        public decimal? FoodValueCarbohydrate { get; set; }
        public decimal? FoodValueProtein { get; set; }
        public decimal? FoodValueFat { get; set; }
        /// <summary>The menu picture, base64.</summary>
        public string MenuImage { get; set; }
        public bool HasMenuImage => MenuImage != null;
        public OrderItemCourse DefaultCourse { get; set; } = OrderItemCourse.MainCourse;
        public bool CanSetOpenPrice { get; set; }
        public string BackgroundColor { get; set; }
        public bool IsModifier { get; set; }
        /// <summary>A modifier the kitchen cooks apart from its dish, in its cooking norm.</summary>
        public bool CookedSeparately { get; set; }
        public TimeSpan CookingTime { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();
        public List<string> Allergens { get; set; } = new List<string>();
        /// <summary>Restaurant sections whose menu holds the product; null: every section.</summary>
        public List<Guid> MenuSections { get; set; }
        public Guid? ScaleId { get; set; }
        public List<Guid> DisabledSizeIds { get; set; } = new List<Guid>();
        /// <summary>Price by size id (a size without an entry costs the product's price).</summary>
        public Dictionary<Guid, decimal> SizePrices { get; set; } = new Dictionary<Guid, decimal>();
        public List<ModifierEntry> SimpleModifiers { get; set; } = new List<ModifierEntry>();
        public List<GroupModifierEntry> GroupModifiers { get; set; } = new List<GroupModifierEntry>();
        public string MarkingCode { get; set; }
        /// <summary>Whether a product with a nomenclature code carries marking codes (false: only its GTIN is told).</summary>
        public bool Marked { get; set; } = true;
        public bool AllowSkipMarkScan { get; set; }

        [JsonIgnore] public IProductScale Scale { get; set; }
        [JsonIgnore] public IProductTemplate Template { get; set; }
        [JsonIgnore] public IReadOnlyList<IBarcodeContainer> BarcodeContainers => Barcodes.Select(b => new BarcodeContainer { Barcode = b }).ToList();
        [JsonIgnore] public IOuterEconomicActivityNomenclatureCode OuterEconomicActivityNomenclatureCode =>
            MarkingCode == null ? null : new NomenclatureCode { Code = MarkingCode, AllowSkipMarkScan = AllowSkipMarkScan, IsMarked = Marked };
    }

    public sealed class BarcodeContainer : IBarcodeContainer { public string Barcode { get; set; } }
    public sealed class NomenclatureCode : IOuterEconomicActivityNomenclatureCode { public string Code { get; set; } public bool AllowSkipMarkScan { get; set; } public bool IsMarked { get; set; } }
    public sealed class AllergenGroup : IAllergenGroup { public Guid Id { get; set; } public string Name { get; set; } }

    public sealed class ProductSize : IProductSize
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int MenuIndex { get; set; }
    }

    public sealed class ProductScale : IProductScale
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid? DefaultSizeId { get; set; }
        public List<ProductSize> Sizes { get; set; } = new List<ProductSize>();
        public IProductSize DefaultSize => Sizes.FirstOrDefault(s => s.Id == DefaultSizeId);
    }

    /// <summary>A modifier of a product as the data file gives it (a simple one, or an item of a group).</summary>
    public class ModifierEntry : IChildModifier, ITemplatedModifierParams
    {
        public Guid ProductId { get; set; }
        public int DefaultAmount { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; } = 1;
        public int FreeOfChargeAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool HideIfDefaultAmount { get; set; }
        [JsonIgnore] public IProduct Product { get; set; }
        IProductGroup ITemplatedModifierParams.ProductGroup => null;
        int? ITemplatedModifierParams.DefaultAmount => DefaultAmount;
        int? ITemplatedModifierParams.MinimumAmount => MinimumAmount;
        int? ITemplatedModifierParams.MaximumAmount => MaximumAmount;
        int? ITemplatedModifierParams.FreeOfChargeAmount => FreeOfChargeAmount;
    }

    /// <summary>A group modifier: choose among the products of a group; items default to all its products.</summary>
    public class GroupModifierEntry : IGroupModifier
    {
        public Guid GroupId { get; set; }
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; } = 1;
        public int FreeOfChargeAmount { get; set; }
        public List<ModifierEntry> Entries { get; set; }
        [JsonIgnore] public IProductGroup ProductGroup { get; set; }
        [JsonIgnore] public IReadOnlyList<IChildModifier> Items { get; set; }
    }

    public sealed class HierarchicalMenu : IHierarchicalMenu
    {
        public IReadOnlyList<IProduct> Products { get; set; }
        public IReadOnlyList<IProductGroup> ProductGroups { get; set; }
    }

    public sealed class QuickMenuPage : IQuickMenuPage
    {
        public string Name { get; set; }
        public IQuickMenuItem[,] Items { get; set; }
    }

    public sealed class QuickMenuGroupItem : IQuickMenuProductGroupItem { public IProductGroup ProductGroup { get; set; } }
    public sealed class QuickMenuProductItem : IQuickMenuProductItem { public IProduct Product { get; set; } }

    public sealed class RemovalType : IRemovalType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public RemovalTypeWriteoff WriteoffType { get; set; }
        public bool CommentRequired { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public partial class InMemoryHost
    {
        private List<ProductScale> _scales;
        private List<RemovalType> _removalTypes;
        internal readonly Dictionary<(IProduct Product, IProductSize Size), decimal> StopList = new Dictionary<(IProduct, IProductSize), decimal>();

        internal IReadOnlyList<IProductGroup> ProductGroups => Products.Select(p => p.Parent).Distinct().ToList();
        internal IReadOnlyList<ProductScale> Scales => _scales ?? (_scales = Data["scales"]?.ToObject<List<ProductScale>>() ?? new List<ProductScale>());
        internal IReadOnlyList<RemovalType> RemovalTypes => _removalTypes ?? (_removalTypes = Data["removalTypes"]?.ToObject<List<RemovalType>>() ?? new List<RemovalType>());

        /// <summary>Resolves the ids the products' data name (scales, modifier products and groups) once the products are read.</summary>
        internal Product Resolve(Product product)
        {
            lock (Sync)
            {
                if (product.ScaleId != null && product.Scale == null)
                    product.Scale = Scales.First(s => s.Id == product.ScaleId);
                foreach (var modifier in product.SimpleModifiers.Where(m => m.Product == null))
                    modifier.Product = Products.First(p => p.Id == modifier.ProductId);
                foreach (var group in product.GroupModifiers.Where(g => g.ProductGroup == null))
                {
                    group.ProductGroup = ProductGroups.First(g => g.Id == group.GroupId);
                    group.Items = (group.Entries ?? Products.Where(p => p.Parent == group.ProductGroup).Select(p => new ModifierEntry { ProductId = p.Id }).ToList())
                        .Select(e => { e.Product = Products.First(p => p.Id == e.ProductId); return (IChildModifier)e; }).ToList();
                }
            }
            return product;
        }

        /// <summary>The quick menu pages the data file gives for the section (rows of product or group ids; null: empty cell).</summary>
        internal IReadOnlyList<IQuickMenuPage> QuickMenu(Guid sectionId) =>
            Data["quickMenu"]?.Where(p => p["sectionId"] == null || (Guid)p["sectionId"] == sectionId).Select(p =>
            {
                var rows = p["rows"].Select(r => r.Select(c => c.Type == Newtonsoft.Json.Linq.JTokenType.Null ? (Guid?)null : (Guid)c).ToList()).ToList();
                var items = new IQuickMenuItem[rows.Count, rows.Max(r => r.Count)];
                for (var i = 0; i < rows.Count; i++)
                    for (var j = 0; j < rows[i].Count; j++)
                    {
                        var id = rows[i][j];
                        items[i, j] = id == null ? null
                            : Products.FirstOrDefault(x => x.Id == id) is Product product ? new QuickMenuProductItem { Product = Resolve(product) }
                            : ProductGroups.FirstOrDefault(g => g.Id == id) is IProductGroup group ? new QuickMenuGroupItem { ProductGroup = group } : (IQuickMenuItem)null;
                    }
                return (IQuickMenuPage)new QuickMenuPage { Name = (string)p["name"], Items = items };
            }).ToList() ?? new List<IQuickMenuPage>();
    }

    public partial class NotificationService
    {
        public Notification<IReadOnlyDictionary<(IProduct Product, IProductSize Size), decimal>> StopListProductsRemainingAmountsChanged { get; } =
            new Notification<IReadOnlyDictionary<(IProduct Product, IProductSize Size), decimal>>();
        IObservable<IReadOnlyDictionary<(IProduct Product, IProductSize Size), decimal>> INotificationService.StopListProductsRemainingAmountsChanged => StopListProductsRemainingAmountsChanged;
    }

    public partial class OperationService
    {
        public IProduct GetProductById(Guid productId) =>
            TryGetProductById(productId) ?? throw new EntityNotFoundException($"Product {productId} not found");

        public IProduct TryGetProductById(Guid productId)
        {
            var product = _host.Products.FirstOrDefault(p => p.Id == productId);
            return product == null ? null : _host.Resolve(product);
        }

        public IProduct GetProductByBarcode(string barcode, bool includeDeleted)
        {
            var product = _host.Products.FirstOrDefault(p => (includeDeleted || p.IsActive) && p.Barcodes.Contains(barcode));
            return product == null ? null : _host.Resolve(product);
        }

        public IReadOnlyList<IProduct> GetActiveProducts() => _host.Products.Where(p => p.IsActive).Select(_host.Resolve).ToList();

        public IHierarchicalMenu GetHierarchicalMenu() => new HierarchicalMenu
        {
            Products = _host.Products.Where(p => p.Parent == null && p.IsActive && !p.IsModifier).Select(_host.Resolve).ToList(),
            ProductGroups = _host.ProductGroups.Where(g => ((Restaurant)g).ParentId == null && _host.Products.Any(p => p.Parent == g && !p.IsModifier)).ToList()
        };

        public IReadOnlyList<IProduct> GetChildProductsByProductGroup(IProductGroup productGroup) =>
            _host.Products.Where(p => p.Parent?.Id == productGroup.Id).Select(_host.Resolve).ToList();

        public IReadOnlyList<IProductGroup> GetChildGroupsByProductGroup(IProductGroup productGroup) =>
            _host.ProductGroups.Where(g => ((Restaurant)g).ParentId == productGroup.Id).ToList();

        public IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(IEnumerable<Guid> productIds) =>
            _host.Products.Where(p => productIds.Contains(p.Id)).SelectMany(p => p.Allergens).Distinct()
                .Select(name => (IAllergenGroup)new AllergenGroup { Id = Guid.Empty, Name = name }).ToList();

        public byte[] TryGetProductMenuImage(IProduct product) =>
            ((Product)GetProductById(product.Id)).MenuImage is string image ? Convert.FromBase64String(image) : null;

        public IPriceCategory TryGetPriceCategoryById(Guid priceCategoryId) =>
            _host.TerminalsGroup.PriceCategory?.Id == priceCategoryId ? _host.TerminalsGroup.PriceCategory : null;

        // The in-memory front keeps one price list: the product's price, or its size's price.
        public decimal GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime time) =>
            size != null && ((Product)GetProductById(product.Id)).SizePrices.TryGetValue(size.Id, out var price) ? price : product.Price;

        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) =>
            _host.Scales.First(s => s.Id == scale.Id).Sizes.OrderBy(s => s.MenuIndex).ToList();

        public IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product) =>
            product.Scale == null ? new List<IProductSize>() : GetProductScaleSizes(product.Scale).Where(s => ((Product)product).DisabledSizeIds.Contains(s.Id)).ToList();

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) =>
            _host.Sections.Where(s => ((Product)GetProductById(product.Id)).MenuSections?.Contains(s.Id) ?? true).ToList();

        public IReadOnlyList<IRestaurantSection> TryGetIncludedInMenuSectionsByProduct(IProduct product) =>
            TryGetProductById(product.Id) == null ? null : GetIncludedInMenuSectionsByProduct(product);

        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IPriceCategory priceCategory) =>
            ((Product)GetProductById(product.Id)).SimpleModifiers;

        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory) =>
            ((Product)GetProductById(product.Id)).GroupModifiers;

        // The data file has no templated products: a template adds no modifiers and no parameters.
        public IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifiersParamsByProduct(IProduct product) =>
            product.Template == null ? new List<ITemplatedModifierParams>() : ((Product)product).SimpleModifiers;
        public IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers(IProductTemplate template, IPriceCategory priceCategory) => new List<ISimpleModifier>();
        public IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(IProductTemplate template, IPriceCategory priceCategory) => new List<ISimpleModifier>();
        public IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(IProductTemplate template, IPriceCategory priceCategory) => new List<IGroupModifier>();
        public IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(IProductTemplate template, IPriceCategory priceCategory) => new List<IGroupModifier>();

        public IReadOnlyList<IQuickMenuPage> GetQuickMenu(IRestaurantSection section, DayOfWeek dayOfWeek) => _host.QuickMenu(section.Id);

        public IReadOnlyDictionary<(IProduct Product, IProductSize Size), decimal> GetStopListProductsRemainingAmounts()
        {
            lock (_host.Sync) return new Dictionary<(IProduct, IProductSize), decimal>(_host.StopList);
        }

        public void AddProductToStopList(IProduct product, IProductSize size, ICredentials credentials) =>
            ChangeStopList(credentials, list => list[(GetProductById(product.Id), size)] = 0m);

        public void RemoveProductFromStopList(IProduct product, IProductSize size, ICredentials credentials) =>
            ChangeStopList(credentials, list => list.Remove((GetProductById(product.Id), size)));

        public void SetStopListProductRemainingAmount(IProduct product, IProductSize size, decimal amount, ICredentials credentials) =>
            ChangeStopList(credentials, list => list[(GetProductById(product.Id), size)] = amount);

        private void ChangeStopList(ICredentials credentials, Action<Dictionary<(IProduct, IProductSize), decimal>> change)
        {
            GetUser(credentials);
            lock (_host.Sync) change(_host.StopList);
            _host.Notifications.StopListProductsRemainingAmountsChanged.Fire(GetStopListProductsRemainingAmounts());
        }

        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => _host.RemovalTypes.Where(r => r.IsActive).ToList();
    }
}
