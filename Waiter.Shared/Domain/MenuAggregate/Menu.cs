using Waiter.Shared.Enums;

namespace Waiter.Shared.Domain.MenuAggregate
{
    /// <summary>The menu the waiter's app downloads; saved to disk and read back between updates.</summary>
    public class Menu
    {
        public Menu(DateTime date)
        {
            Date = date;
        }

        /// <summary>When the menu was built (UTC).</summary>
        public DateTime Date { get; set; }
        public List<Product> RootProducts { get; set; } = new();
        public List<ProductGroup> ProductGroups { get; set; } = new();
        /// <summary>Quick menu pages by restaurant section id.</summary>
        public Dictionary<Guid, List<QuickMenuPage>> QuickMenu { get; set; } = new();
        /// <summary>Sizes by product id, for products sold in sizes.</summary>
        public Dictionary<Guid, List<ProductSize>> ProductsSizes { get; set; } = new();
        public Dictionary<Guid, List<Modifier>> ProductSimpleModifiers { get; set; } = new();
        public Dictionary<Guid, List<ModifierGroup>> ProductGroupModifiers { get; set; } = new();
        /// <summary>Products that are used as modifiers, by product id.</summary>
        public Dictionary<Guid, Product> ProductsForModifiers { get; set; } = new();

        /// <summary>Every product of the menu: root products and those of all groups, nested ones too.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IEnumerable<Product> AllProducts =>
            RootProducts.Concat(ProductGroups.SelectMany(x => x.AllProducts));
    }

    public class Product
    {
        public Product(Guid id, string name, decimal price, int menuIndex, string number)
        {
            Id = id;
            Name = name;
            Price = price;
            MenuIndex = menuIndex;
            Number = number;
        }

        public Guid Id { get; }
        public string Name { get; }
        public decimal Price { get; }
        public int MenuIndex { get; }
        /// <summary>The article number (SKU).</summary>
        public string Number { get; }
        /// <summary>Ids of the menu sections the product is in, joined; null when not asked for.</summary>
        public string IncludedInSections { get; set; }
        public CourseNumber DefaultCourse { get; set; }
        public List<string> Barcodes { get; set; } = new();
        public bool CanSetOpenPrice { get; set; }
        public string BackgroundColor { get; set; }
        /// <summary>The product needs a marking code scanned when sold.</summary>
        public bool IsMarked { get; set; }
        public bool AllowSkipMarkScan { get; set; }

        /// <summary>A product in no menu section is a "phantom": listed, but not sold from the menu.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsIncludedInMenuSections => !string.IsNullOrEmpty(IncludedInSections);
    }

    public class ProductGroup
    {
        public ProductGroup(Guid id, string name, int menuIndex, List<ProductGroup> productGroups, List<Product> products)
        {
            Id = id;
            Name = name;
            MenuIndex = menuIndex;
            ProductGroups = productGroups ?? new List<ProductGroup>();
            Products = products ?? new List<Product>();
        }

        public Guid Id { get; }
        public string Name { get; }
        public int MenuIndex { get; }
        public List<ProductGroup> ProductGroups { get; }
        public List<Product> Products { get; }
        public string BackgroundColor { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public IEnumerable<Product> AllProducts => Products.Concat(ProductGroups.SelectMany(x => x.AllProducts));
    }

    public record ProductSize(Guid Id, string Name, int MenuIndex, bool IsDefault, Guid ScaleId, decimal Price);

    public record Modifier(
        Guid ProductId,
        bool AmountIndependentOfParentAmount,
        bool HideIfDefaultAmount,
        int DefaultAmount,
        int MinAmount,
        int MaxAmount,
        int FreeAmount)
    {
        public int MinAmount { get; set; } = MinAmount;
        public int MaxAmount { get; set; } = MaxAmount;
        public int FreeAmount { get; set; } = FreeAmount;
    }

    public record ModifierGroup(
        Guid Id,
        int MenuIndex,
        string Name,
        List<Modifier> Modifiers,
        int MinAmount,
        int MaxAmount,
        int FreeAmount);

    public record QuickMenuPage(string Name, List<QuickMenuItem> Items);

    /// <summary>A quick menu cell: a product group (ProductGroupId) or a product (Product), or empty.</summary>
    public record QuickMenuItem(Guid ProductGroupId, Product Product);
}
