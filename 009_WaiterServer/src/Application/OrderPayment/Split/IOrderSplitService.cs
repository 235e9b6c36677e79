using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Security;
using WaiterServer.Domain.Models;

namespace WaiterServer.Application.OrderPayment.Split
{
    /// <summary>
    /// Splits an order into child orders (by guests or by chosen items) that are paid one by one.
    /// </summary>
    public interface IOrderSplitService
    {
        void SplitByGuests(PluginOrder pluginOrder, ICredentials credentials);
        void SplitByItems(PluginOrder pluginOrder, IReadOnlyList<Guid> itemsToMove, ICredentials credentials);
    }
}
