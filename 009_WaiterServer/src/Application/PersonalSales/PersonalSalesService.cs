using System;
using System.Linq;
using System.Threading.Tasks;
using WaiterServer.Application.PastOrders;
using Waiter.Shared.Network.DTO.PersonalSales;

namespace WaiterServer.Application.PersonalSales
{
    [Transient(typeof(IPersonalSalesService))]
    public class PersonalSalesService : IPersonalSalesService
    {
        private readonly IPastOrdersService _pastOrdersService;
        public PersonalSalesService(IPastOrdersService pastOrdersService)
        {
            _pastOrdersService = pastOrdersService;
        }

        /// <summary>
        /// Filtering by waiter happens in memory, after all past orders in the range have been
        /// loaded. A waiter with no orders gets an empty list.
        /// </summary>
        public async Task<PersonalSalesDto> GetPersonalSales(DateTime from, DateTime to, Guid waiterId) =>
            new((await _pastOrdersService.GetPastOrders(from, to).ConfigureAwait(false))
                .Where(x => x.WaiterId == waiterId)
                .ToList());
    }
}
