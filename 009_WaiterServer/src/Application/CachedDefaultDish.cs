/*
 * Builds and caches a ready-made order line for the default dish, looked up by the SKU in the
 * current config. Each read of DefaultDishProduct first checks the configured SKU. A blank SKU
 * gives null. Otherwise the first read searches all products and later reads reuse the cached
 * line. The constructor subscribes to config changes so that any change clears the cache, and
 * Dispose drops that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;

using Waiter.Shared.Domain;
using Waiter.Shared.Dto;
using Waiter.Shared.Enums;

using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application
{
	[Singletone(typeof(IDefaultDish))]
	public class CachedDefaultDish : IDisposable, IDefaultDish
	{
		private readonly ILogger<CachedDefaultDish> _logger = LogHost.GetLogger<CachedDefaultDish>();
		private readonly IDisposable? _settingsChangedListener;
		private readonly IOptionsMonitor<WaiterServerConfig> _options;

		private SavedOrderProduct? _defaultDish;

		public SavedOrderProduct? DefaultDishProduct
		{
			get
			{
				var dishSku = _options.CurrentValue.DefaultDishArticul;
				if (string.IsNullOrWhiteSpace(dishSku)) return null;

				// The ??= stores a value only when FindDefaultDish returns. If no product matches,
				// it throws, nothing is cached, and the next read searches the product list again.
				return _defaultDish ??= FindDefaultDish(dishSku!);
			}
		}
		/// <summary>
		/// With a non-blank SKU that matches no product, this throws instead of returning false,
		/// because the getter lets FindDefaultDish's exception through.
		/// </summary>
		public bool HasDefaultDish => DefaultDishProduct != null;

		public CachedDefaultDish(IOptionsMonitor<WaiterServerConfig> options)
		{
			_options = options;
			// The subscription handle is kept so that Dispose can unsubscribe.
			_settingsChangedListener = _options.OnChange(SettingsChanged);
		}

		private void SettingsChanged(WaiterServerConfig settings)
		{
			// Clearing the cache makes the next read rebuild the line from whatever SKU is now
			// configured.
			_defaultDish = null;
		}

		private SavedOrderProduct? FindDefaultDish(string dishSku)
		{
			// The first product whose Number equals the SKU is used.
			var product = PluginContext.Operations.GetAllProducts().FirstOrDefault(product2 => product2.Number.Equals(dishSku));

			if (product != null)
			{
				_logger.LogInformation($"Product for SKU ({dishSku}) found '{product.Name}'");
				var simpleModifiers = PluginContext
					.Operations
					.GetSimpleModifiersByProduct(product)
					.Where(modifier => modifier.DefaultAmount > 0);
				var productGroupModifiers = PluginContext
					.Operations
					.GetGroupModifiersByProduct(product)
					.Where(modifier => modifier.MaximumAmount > 0);

				// Simple modifiers with a positive default amount become entries keyed by the
				// modifier product id, with the product id also in the fifth argument. Group
				// modifiers with a positive maximum amount are keyed by the group id, with the
				// group id in the fourth argument instead. Every entry gets amount 1.
				var modifiers = simpleModifiers
					.Select(modifier => new SavedModifier(
						modifier.Product.Id,
						1,
						false,
						Guid.Empty,
						modifier.Product.Id))
					.ToList();

				modifiers.AddRange(productGroupModifiers.Select(modifier => new SavedModifier(
					modifier.ProductGroup.Id,
					1,
					false,
					modifier.ProductGroup.Id,
					Guid.Empty)));

				// Each build creates a new line id, with amount 1, first course and status Added.
				return new SavedOrderProduct
				{
					Amount = 1m,
					Course = Course.First,
					Id = Guid.NewGuid(),
					Status = OrderItemStatusInternal.Added,
					Deleted = false,
					Comment = "",
					Modifiers = modifiers,
					ProductId = product.Id,
					NeedToPrint = false
				};
			}

			throw new ArgumentException("Dish product for provided SKU not found.");
		}

		public void Dispose()
		{
			_settingsChangedListener?.Dispose();
		}
	}
}
