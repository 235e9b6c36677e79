/*
 * Reads closed orders in a date range as DTOs and refreshes today's past orders, both
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Waiter.Shared.Network.DTO.PersonalSales;

namespace WaiterServer.Application.PersonalSales
{
    public interface IPastOrdersService
    {
        Task<List<ClosedOrderDto>> GetPastOrders(DateTime from, DateTime to);
        Task UpdateTodayPastOrders();
    }
}
