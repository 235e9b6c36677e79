/*
 * Maps a front-end table to a domain Table with its id, number and an optional name.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.OrderAggregate;

namespace WaiterServer.Application.Factories
{
    public static class TableFactory
    {
        public static Table Create(ITable table)
        {
            return new Table(table.Id, table.Number){ Name = GetTableNameOrNull(table) };
        }
        
        private static string? GetTableNameOrNull(ITable table)
        {
            // Empty or whitespace-only names become null, so the domain table never carries a
            // blank name.
            return !string.IsNullOrWhiteSpace(table.Name) ? table.Name : null;
        }
    }
}
