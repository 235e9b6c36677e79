/*
 * Builds a domain Section, with its tables, from a restaurant section.
 */
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization.Sections;
using Waiter.Shared.Domain;

namespace WaiterServer.Application.Factories
{
    public static class SectionFactory
    {
        public static Section Create(IRestaurantSection restaurantSection, IOperationService operationService)
        {
            var restaurantSectionTables = operationService.TryGetSectionSchemaByRestaurantSection(restaurantSection)?.TableElements;
            // Tables come from the section schema when the schema exists and has table elements.
            // Otherwise the section's own table list is used, so the schema's tables take priority
            // over the section's.
            var tables = restaurantSectionTables?.Select(x => x.Table).ToList<ITable>() ?? restaurantSection.Tables;

            return new Section(
                restaurantSection.Id,
                restaurantSection.Name,
                tables.Select(TableFactory.Create).ToList())
                   {
                       OrderItemCommentsEnabled = restaurantSection.OrderItemCommentsEnabled,
                       KitchenCoursesEnabled = restaurantSection.KitchenCoursesEnabled
                   };
        }
    }
}
