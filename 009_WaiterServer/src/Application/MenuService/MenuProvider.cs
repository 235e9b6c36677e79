/*
 * Builds, caches and persists the waiter-side menu snapshot from the front plugin's operations,
 * and also answers single-product lookups by barcode or id. UpdateMenu builds a fresh Menu in this
 * order: quick-menu pages, root products, the recursive product-group tree (ConvertProductGroup
 * with AddProducts), then per-product size lists. AddProducts hands each product to
 * StoreProductModifiersInMenu, which fills the menu's shared modifier dictionaries through
 * ConvertModifier. The finished Menu replaces the cached one and is saved to disk, and until then
 * Menu lazily loads the saved file or starts empty. A static flag, claimed and released with
 * Interlocked, keeps a second update from starting while one runs, whether synchronous or in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FoodPairings.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Sentry;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Shared;
using Waiter.Shared.Marking;
using ProductGroup = Waiter.Shared.Domain.MenuAggregate.ProductGroup;
using ProductSize = Waiter.Shared.Domain.MenuAggregate.ProductSize;
using QuickMenuItem = Waiter.Shared.Domain.MenuAggregate.QuickMenuItem;
using QuickMenuPage = Waiter.Shared.Domain.MenuAggregate.QuickMenuPage;
using Modifier = Waiter.Shared.Domain.MenuAggregate.Modifier;
using ModifierGroup = Waiter.Shared.Domain.MenuAggregate.ModifierGroup;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Application.MenuService
{
	/// <summary>
	/// Manages updating and storing menu 
	/// </summary>
	[Singleton(typeof(IMenuProvider))]
	public class MenuProvider : IMenuProvider
	{
		/// <summary>
		/// Used only by the barcode and description lookups; the menu build calls
		/// PluginContext.Operations directly.
		/// </summary>
		private readonly IOperationService _operations;
		private readonly IOptionsMonitor<WaiterServerConfig> _configuration;
		private readonly ILogger<MenuProvider> _logger;
		/// <summary>
		/// Static, so it is shared by every instance: 0 means idle, 1 means an update is running.
		/// Both Try methods claim it with CompareExchange, and UpdateMenu's finally block releases
		/// it.
		/// </summary>
		private static int _isMenuUpdating;

		public MenuProvider(IOperationService operations, IOptionsMonitor<WaiterServerConfig> configuration)
		{
			_operations = operations;
			_configuration = configuration;
			_logger = LogHost.GetLogger<MenuProvider>();
		}

		/// <summary>
		/// Re-read from the current configuration on every access, so it follows config changes. It
		/// may be null when no category matches the configured id.
		/// </summary>
		[CanBeNull]
		private IPriceCategory PriceCategory => PluginContext.Operations.TryGetPriceCategoryById(_configuration.CurrentValue.PriceCategoryId);

		private Waiter.Shared.Domain.MenuAggregate.Menu _menu;

		/// <summary>
		/// The file is read only while _menu is null; once UpdateMenu assigns a new snapshot,
		/// readers get that object.
		/// </summary>
		public Waiter.Shared.Domain.MenuAggregate.Menu Menu =>
			_menu ?? (_menu = MenuFileHandler.FileExists ? MenuFileHandler.LoadFromFile() : new Waiter.Shared.Domain.MenuAggregate.Menu(DateTime.UtcNow));

		public IProduct GetProductByBarcode(string barcode)
		{
			// When the scanned string parses as marking data, the extracted EAN code replaces it
			// for the lookups below.
			if (ChestnyZnakDataMatrixParser.TryParse(ref barcode, out string productEanCode))
			{
				barcode = productEanCode;
			}
			//note: TrimStart('0') comparison for bcProd in case bcIn contains leading 0 (in case barcode have weird leading nulls)
			return _operations.GetProductByBarcode(barcode, false) ?? _operations.GetProductByBarcode(barcode.TrimStart('0'), false);
		}

		public ProductDescription GetProductDescription(Guid id)
		{
			var product = _operations.GetProductById(id);
			var allergens = _operations
			    .GetAllergenGroupsByProductIds(new[] {id})
			    .Select(x => x.Name)
			    .ToList();

			// A product without a menu image gets an empty string rather than null.
			var menuImage = product.HasMenuImage
				? Convert.ToBase64String(_operations.TryGetProductMenuImage(product))
				: string.Empty;

			return new ProductDescription(product.Description,
				product.FoodValueCaloricity,
				product.FoodValueCarbohydrate,
				product.FoodValueProtein,
				product.FoodValueFat,
				allergens,
				menuImage);
		}

		/// <summary>
		/// Runs the update on the caller's thread and returns true once it completes. It returns
		/// false at once if any update already holds the flag, and exceptions from UpdateMenu reach
		/// the caller after the flag is released.
		/// </summary>
		public bool TryUpdateMenu()
		{
			if (Interlocked.CompareExchange(ref _isMenuUpdating, 1, 0) == 1) return false;
			UpdateMenu();
			return true;
		}

		public bool TryStartUpdateMenuInBackground()
		{
			// The flag is claimed before Task.Run, so a call arriving before the task starts is
			// already refused. The task is discarded, so the caller never sees its exceptions, but
			// the finally block still releases the flag.
			if (Interlocked.CompareExchange(ref _isMenuUpdating, 1, 0) == 1) return false;
			// ReSharper disable once AssignmentIsFullyDiscarded - тут хотим выбросить Task
			_ = Task.Run(UpdateMenu);
			return true;
		}

		/// <summary>
		/// Update menu from PluginContext.Operations. Adds new SimpleModifiers and GroupModifiers
		/// </summary>
		private void UpdateMenu()
		{
			try
			{
				_logger.LogInformation("MenuUpdater - Menu update started.");
				var transaction = SentrySdk.StartTransaction("Menu", "Update menu");
				var stopwatch = Stopwatch.StartNew();
				
				// The new menu is filled separately and swapped into _menu only after it is
				// complete, so readers never see a half-built menu.
				var menu = new Waiter.Shared.Domain.MenuAggregate.Menu(DateTime.UtcNow) {
					QuickMenu = GetQuickMenu()
				};

				_logger.LogInformation("Processing hierarchical menu.");
				var hierarchicalMenu = PluginContext.Operations.GetHierarchicalMenu();
				// Root-level products go into RootProducts; their modifiers land in the menu's
				// shared dictionaries.
				AddProducts(menu, hierarchicalMenu.Products, menu.RootProducts);
				
				foreach (var hierarchicalMenuProductGroup in hierarchicalMenu.ProductGroups)
				{
					menu.ProductGroups.Add(ConvertProductGroup(hierarchicalMenuProductGroup, menu));
				}

				// Sizes are recorded only for active products that have a scale, minus the sizes
				// disabled for that product. Dictionary.Add throws if a product id comes back
				// twice.
				foreach (var product in PluginContext.Operations.GetActiveProducts().Where(product => product.GetScale() != null))
				{
					if (!IsProductAvailableInHostTerminalsGroup(product)) {
						continue;
					}
					var frontSizes = PluginContext.Operations.GetProductScaleSizes(product.GetScale());
					var disabledSizes = PluginContext.Operations.GetDisabledSizesByProduct(product);
					var productSizes = frontSizes.Where(x => !disabledSizes.Contains(x)).Select(x => Factories.ProductSizeFactory.Create(x, product));
					menu.ProductsSizes.Add(product.Id, productSizes.ToList());
				}
				
				// The in-memory swap happens before saving, so if SaveToFile throws, the new menu
				// is already live and the exception still propagates.
				_menu = menu;
				stopwatch.Stop();
				transaction.Finish();
				_logger.LogInformation($"Menu update took {stopwatch.Elapsed.TotalSeconds} seconds.\n" +
									   $"PriceCategory:'{PriceCategory?.Name}({PriceCategory?.Id})', modifier products count: " +
									   $"{menu.ProductsForModifiers.Count}, ProductSimpleModifiers count: {menu.ProductSimpleModifiers.Count}");
				MenuFileHandler.SaveToFile(menu);
				_logger.LogInformation($"Menu saved on disk. Date: {menu.Date}.");
			}
			finally
			{
				// Runs whether or not the update threw, so a failed update does not block later
				// ones.
				Interlocked.Exchange(ref _isMenuUpdating, 0);
			}
		}

		/// <summary>
		/// Recurses through child groups. If fetching or adding products throws, the warning is
		/// logged and the group keeps whatever was added before the failure, or an empty list if
		/// nothing was. Failures while fetching child groups are not caught here.
		/// </summary>
		private ProductGroup ConvertProductGroup(IProductGroup frontProductGroup, Waiter.Shared.Domain.MenuAggregate.Menu menu)
		{
			List<Waiter.Shared.Domain.MenuAggregate.Product> products = null;
			try
			{
				var frontProducts = PluginContext.Operations.GetChildProductsByProductGroup(frontProductGroup)
				    .Where(x => x.IsActive).ToList();

				products = new List<Waiter.Shared.Domain.MenuAggregate.Product>(frontProducts.Count);

				AddProducts(menu, frontProducts, products);
			}
			catch (Exception ex)
			{
				_logger.LogWarning($"Failed get products for product group {frontProductGroup.Name}. Probably there're no products in the group. {ex.Message}.");
			}

			var childGroups = PluginContext.Operations.GetChildGroupsByProductGroup(frontProductGroup);

			return new ProductGroup(frontProductGroup.Id,
									frontProductGroup.Name,
									frontProductGroup.MenuIndex,
									childGroups.Select(x => ConvertProductGroup(x, menu)).ToList(),
									products ?? new List<Waiter.Shared.Domain.MenuAggregate.Product>()) { BackgroundColor = frontProductGroup.BackgroundColor };
		}

		/// <summary>
		/// Products filtered out by the terminals-group check are skipped entirely. Products not
		/// included in menu sections are still added to the target list but get no modifier
		/// entries.
		/// </summary>
		private void AddProducts(Waiter.Shared.Domain.MenuAggregate.Menu menu, IReadOnlyList<IProduct> products,
			List<Waiter.Shared.Domain.MenuAggregate.Product> targetProducts)
		{
			foreach (var frontProduct in products)
			{
				if (!IsProductAvailableInHostTerminalsGroup(frontProduct)) {
					continue;
				}
				var product = Factories.ProductFactory.Create(frontProduct, PluginContext.Operations, true);
				targetProducts.Add(product);
				if (!product.IsIncludedInMenuSections)
				{
					// Phantom product
					continue;
				}

				StoreProductModifiersInMenu(frontProduct, menu);
			}
		}

		/// <summary>
		/// With the feature flag off, every product passes. With it on, a product passes only if
		/// one of its menu sections belongs to the host terminals group, which is fetched again on
		/// each call.
		/// </summary>
		private static bool IsProductAvailableInHostTerminalsGroup(IProduct product) {
			if (!FeatureFlags.MenuUpdateFilterEnabled) {
				return true;
			}
			var hostTerminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
			return PluginContext.Operations.GetIncludedInMenuSectionsByProduct(product)
			    .Any(x => x.TerminalsGroup.Id == hostTerminalsGroup.Id);
		}

		/// <summary>
		/// Store product modifiers in menu.
		/// </summary>
		/// <remarks>
		/// Split modifiers are added to simple modifiers.
		/// </remarks>
		private void StoreProductModifiersInMenu(IProduct product, Waiter.Shared.Domain.MenuAggregate.Menu menu)
		{
			// Non-template products get dictionary entries only for non-empty lists, so a missing
			// key means the product has no modifiers of that kind.
			var simpleModifiers = PluginContext.Operations.GetSimpleModifiers(product, PriceCategory).Select(sm => sm.ConvertSimpleModifier(menu, PluginContext.Operations)).ToList();
			var groupModifiers = PluginContext.Operations.GetGroupModifiers(product, PriceCategory).Select(gm => ConvertModifier(gm, menu)).ToList();

			if (simpleModifiers.Count > 0) { menu.ProductSimpleModifiers[product.Id] = simpleModifiers; }
			if (groupModifiers.Count > 0) { menu.ProductGroupModifiers[product.Id] = groupModifiers; }

			// For template products, both entries are overwritten unconditionally, even with empty
			// lists. Common modifiers come first, then splittable ones; Union drops duplicates by
			// the element types' equality. Templated parameters override the modifiers' own
			// amounts.
			if (product.Template != null)
			{
				var modifierParams = PluginContext.Operations.GetTemplatedModifiersParamsByProduct(product);
				var splittableSimpleModifiers = PluginContext.Operations.GetSplittableSimpleModifiers(product.Template, PriceCategory);
				var commonSimpleModifiers = PluginContext.Operations.GetCommonSimpleModifiers(product.Template, PriceCategory);
				var splittableGroupModifiers = PluginContext.Operations.GetSplittableGroupModifiers(product.Template, PriceCategory);
				var commonGroupModifiers = PluginContext.Operations.GetCommonGroupModifiers(product.Template, PriceCategory);

				menu.ProductGroupModifiers[product.Id] = commonGroupModifiers
			                                                    .Select(gm => ConvertModifier(gm, menu, modifierParams))
			                                                    .Union(splittableGroupModifiers.Select(gm => ConvertModifier(gm, menu, modifierParams)))
			                                                    .ToList();

				menu.ProductSimpleModifiers[product.Id] = commonSimpleModifiers
			                                                 .Select(sm => sm.ConvertSimpleModifier(menu, PluginContext.Operations, modifierParams))
			                                                 .Union(splittableSimpleModifiers.Select(sm => sm.ConvertSimpleModifier(menu, PluginContext.Operations, modifierParams)))
			                                                 .ToList();
			}
		}

		private Dictionary<Guid, List<QuickMenuPage>> GetQuickMenu()
		{
			var result = new Dictionary<Guid, List<QuickMenuPage>>();
			//Only sections with tables have QuickMenu
			var allSections = PluginContext.Operations.GetRestaurantSections()
				.Where(s => s.Tables.Any());
			foreach (var restaurantSection in allSections)
			{
				// The quick menu is chosen by the local day of week, while the menu's Date is UTC.
				var quickMenu = PluginContext.Operations.GetQuickMenu(restaurantSection, DateTime.Now.DayOfWeek);
				try
				{
					// A failure in one section, including a repeated section id in Add, is logged
					// and that section is left out; the remaining sections are still processed.
					result.Add(restaurantSection.Id, quickMenu.Select(ProcessQuickMenuPage).ToList());
				}
				catch (Exception e)
				{
					_logger.LogError("Failed to load quick menu", e);
				}
			}

			return result;
		}
		
		internal static QuickMenuPage ProcessQuickMenuPage(IQuickMenuPage page) => new QuickMenuPage(page.Name, ConvertQuickMenu(page.Items));
	
		/// <summary>
		/// Group cells keep only the group id, with a null product, and product cells use
		/// Guid.Empty as the group id; any other or empty cell stays null. OfType walks the grid
		/// row by row and drops nulls, so positions are lost. For example, a 2x2 grid with [0,1]
		/// empty yields the items from [0,0], [1,0] and [1,1] in that order.
		/// </summary>
		internal static List<QuickMenuItem> ConvertQuickMenu(IQuickMenuItem[,] quickMenuItem)
		{
			var quickMenu = new QuickMenuItem[quickMenuItem.GetLength(0), quickMenuItem.GetLength(1)];

			for (var i = 0; i < quickMenuItem.GetLength(0); i++)
			{
				for (var j = 0; j < quickMenuItem.GetLength(1); j++)
				{
					quickMenu[i, j] = quickMenuItem[i, j] switch
					{
						IQuickMenuProductGroupItem item => new QuickMenuItem(item.ProductGroup.Id, null),
						IQuickMenuProductItem item => new QuickMenuItem(Guid.Empty, ProductFactory.Create(item.Product, PluginContext.Operations, true)),
						_ => quickMenu[i, j]
					};
				}
			}

			return quickMenu.OfType<QuickMenuItem>().ToList();
		}

		/// <param name="groupModifier">Modifier in iiko</param>
		/// <param name="menu">Waiter server representation for menu</param>
		/// <param name="modifierParamses">Modifier params will be used if specified.</param>
		/// <returns>Modifier for menu in waiter server.</returns>
		internal static ModifierGroup ConvertModifier (IGroupModifier groupModifier,
			Waiter.Shared.Domain.MenuAggregate.Menu menu,
			IReadOnlyList<ITemplatedModifierParams> modifierParamses = null)
		{
			// Group-level parameters are matched by product group id, and the first match wins.
			var modifierParams = modifierParamses?.FirstOrDefault(p => p.ProductGroup?.Id == groupModifier.ProductGroup.Id);
			// Children are sorted by their product's MenuIndex. Each child product is registered
			// once in ProductsForModifiers, which all products in the menu share.
			var modifierItems = groupModifier.Items.OrderBy(modifier => modifier.Product.MenuIndex).Select(childModifier =>
			{
				if (!menu.ProductsForModifiers.ContainsKey(childModifier.Product.Id))
				{
					menu.ProductsForModifiers.Add(childModifier.Product.Id, ProductFactory.Create(childModifier.Product, PluginContext.Operations, true));
				}

				// A params entry matched by product id supplies the amounts; with no match, the
				// modifier's own default, minimum, maximum and free amounts are used.
				var childModifierParams = modifierParamses?.FirstOrDefault(p => p.Product?.Id == childModifier.Product.Id);

				return new Modifier(childModifier.Product.Id,
									childModifier.AmountIndependentOfParentAmount,
									childModifier.HideIfDefaultAmount,
									childModifierParams?.DefaultAmount ?? childModifier.DefaultAmount,
									childModifierParams?.MinimumAmount ?? childModifier.MinimumAmount,
									childModifierParams?.MaximumAmount ?? childModifier.MaximumAmount,
									childModifierParams?.FreeOfChargeAmount ?? childModifier.FreeOfChargeAmount);
			}).ToList();

			// The group's own limits apply unless the group-level params entry found above
			// supplies them.
			return new ModifierGroup(groupModifier.ProductGroup.Id,
									 groupModifier.ProductGroup.MenuIndex,
									 groupModifier.ProductGroup.Name,
									 modifierItems,
									 modifierParams?.MinimumAmount ?? groupModifier.MinimumAmount,
									 modifierParams?.MaximumAmount ?? groupModifier.MaximumAmount,
									 modifierParams?.FreeOfChargeAmount ?? groupModifier.FreeOfChargeAmount);
		}
	}
}
