/*
 * Resolves the product whose Number matches the configured DefaultDishArticul and caches it. Any
 * change to the options drops the cache, so the next read looks the product up again.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application
{
	[Singleton(typeof(IDefaultDish))]
	public class DefaultDish : IDisposable, IDefaultDish
	{
		private readonly IDisposable _settingsChangedListener;
		private readonly IOptionsMonitor<WaiterServerConfig> _options;
		private readonly IOperationService _operationService;
		private IProduct _defaultDish;

		public DefaultDish(
			IOptionsMonitor<WaiterServerConfig> options,
			IOperationService operationService)
		{
			_options = options;
			_operationService = operationService;
			_settingsChangedListener = options.OnChange(SettingsChanged);
		}
		
		public IProduct DefaultDishProduct
		{
			get
			{
				string defaultDishArticul = _options.CurrentValue.DefaultDishArticul;
				if (string.IsNullOrWhiteSpace(defaultDishArticul))
					return null;

				// A blank or whitespace setting returns null without touching the cache. Otherwise
				// the product is looked up on the first read and reused after that.
				return _defaultDish ?? (_defaultDish = FindDefaultDish(defaultDishArticul));
			}
		}

		private void SettingsChanged(WaiterServerConfig settings)
		{
			_defaultDish = null;
		}

		private IProduct FindDefaultDish(string dishSku)
		{
			// Scans every product for an exact Number match. A missing SKU throws
			// ArgumentException and leaves nothing cached, so every later read searches again.
			var defaultDish = _operationService.GetAllProducts().FirstOrDefault(product2 => product2.Number.Equals(dishSku));
			if (defaultDish == null)
				throw new ArgumentException("Dish product for provided SKU not found.");
			return defaultDish;
		}

		public void Dispose()
		{
			// Unsubscribes from option-change notifications.
			_settingsChangedListener?.Dispose();
		}
	}
}
