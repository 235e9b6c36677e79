/*
 * Fetches one waiter's sales summary over a date range, asynchronously.
 */
using System;
using System.Threading.Tasks;
using Waiter.Shared.Network.DTO.PersonalSales;

namespace WaiterServer.Application.PersonalSales
{
    public interface IPersonalSalesService
    {
        Task<PersonalSalesDto> GetPersonalSales(DateTime from, DateTime to, Guid waiterId);
    }
}
