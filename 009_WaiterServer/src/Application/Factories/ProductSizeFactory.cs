/*
 * Maps a product size to the domain ProductSize, pricing the product at that size with the
 * configured price category at the current time.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using WaiterServer.Infrastructure.ConfigJson;
using Waiter.Shared.Domain.MenuAggregate;

namespace WaiterServer.Application.Factories
{
    public static class ProductSizeFactory
    {
        public static ProductSize Create(IProductSize size, IProduct product)
        {
            var wsConfig = Program.SafeServices?.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>();
            // Uses the shared PluginContext.Operations rather than a passed-in service, with the
            // same price category lookup as ProductFactory.
            var priceCategory = PluginContext.Operations.TryGetPriceCategoryById(wsConfig?.CurrentValue.PriceCategoryId ?? Guid.Empty);
            var price = PluginContext.Operations.GetPrice(product, size, priceCategory, DateTime.Now);
            // A size counts as default only when the product has a scale whose default size has
            // this id. With no scale, the flag is false and the scale id is left at its default.
            var isDefault = product.Scale?.DefaultSize?.Id == size.Id;

            return new ProductSize(
                size.Id,
                size.Name,
                size.MenuIndex,
                isDefault,
                product.Scale?.Id ?? default,
                price);
        }

        public static ProductSize? CreateSafe(IProductSize? size, IProduct product)
        {
            return size != null ? Create(size, product) : default;
        }
    }
}
