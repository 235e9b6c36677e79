/*
 * Maps a front-end product to the domain Product. It prices the product with the price category
 * configured for the waiter server at the current time, and can optionally list the menu sections
 * the product belongs to. The marking flags come from the marking provider and from the product's
 * economic activity code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization.Sections;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Marking;
using WaiterServer.Infrastructure.ConfigJson;
using Waiter.Shared.Domain.MenuAggregate;

namespace WaiterServer.Application.Factories
{
    public static class ProductFactory
    {
        public static Product Create(IProduct iProduct, IOperationService operations, bool includeSections)
        {
            var price = GetPrice(iProduct, operations);

            IReadOnlyList<Guid>? sections = null;
            // Sections are fetched only when requested; otherwise IncludedInSections stays null.
            if(includeSections)
                sections = GetSections(iProduct, operations);

            return new Product(iProduct.Id, iProduct.Name, price, iProduct.MenuIndex, iProduct.Number)
                   {
                       IncludedInSections = GetStringSections(sections),
                       DefaultCourse = iProduct.DefaultCourse.ToCourse(),
                       Barcodes = iProduct.BarcodeContainers.Select(x => x.Barcode).ToList(),
                       CanSetOpenPrice = iProduct.CanSetOpenPrice,
                       BackgroundColor = iProduct.BackgroundColor,
                       IsMarked = Program.SafeServices?.GetRequiredService<IMarkingProvider>().IsMarked(iProduct) ?? false,
                       AllowSkipMarkScan = iProduct.OuterEconomicActivityNomenclatureCode?.AllowSkipMarkScan ?? false,
                   };
        }

        private static decimal GetPrice(IProduct iProduct, IOperationService operations)
        {
            var wsConfig = Program.SafeServices?.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>();

            // When the service provider or the config is unavailable, the lookup is made with
            // Guid.Empty.
            var priceCategory = operations.TryGetPriceCategoryById(wsConfig?.CurrentValue.PriceCategoryId ?? Guid.Empty);

            return operations.GetPrice(iProduct, null, priceCategory, DateTime.Now);
        }

        private static IReadOnlyList<Guid> GetSections(IProduct product, IOperationService operationService)
        {
            return operationService.GetIncludedInMenuSectionsByProduct(product).Select(x => x.Id).ToList();
        }

        private static string? GetStringSections(IReadOnlyList<Guid>? sections)
        {
            // Section ids are joined in order with no separator, so two sections give a
            // 72-character string. An empty or null list gives null.
            return sections?.Count > 0 ? sections.Select(s => s.ToString()).Aggregate((i, j) => i + j) : null;
        }
    }
}
