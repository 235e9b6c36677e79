/*
 * Picks the table for express orders. It takes the default table of the host terminal group and
 * returns another table from that table's section, falling back to the default table when the
 * section holds no other table.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization.Sections;
using System.Linq;
using WaiterServer.Infrastructure.DependencyInjection;

namespace WaiterServer.Application.Orders
{
    /// <summary>
    /// Для экспресс-заказов: если назначен дефолтный столик -- используется другой столик той же секции
    /// </summary>
    [Transient(typeof(IFastFoodTable))]
    public class FastFoodTable : IFastFoodTable
    {
        private readonly IOperationService operationService;

        public FastFoodTable(IOperationService operationService)
        {
            this.operationService = operationService;
        }

        public ITable Get() => AnotherInSectionOrDefault(operationService.GetHostTerminalsGroup().DefaultTable);

        /// <summary>
        /// FirstOrDefault takes the first table in the section's own order whose Id differs. A
        /// section holding only the default table yields null, and ?? then returns the default
        /// table itself.
        /// </summary>
        private static ITable AnotherInSectionOrDefault(ITable defaultTable) => defaultTable.RestaurantSection.Tables.FirstOrDefault(x => x.Id != defaultTable.Id) ?? defaultTable;
    }
}
