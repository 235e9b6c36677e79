/*
 * A list of bindings, each tagged with its OrderId; the constructor starts Items as an empty list,
 * so it is not null after construction unless reassigned.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Fenvera.Core.Store
{
    public class OrderStore
    {
        public List<OrderStoreItem> Items { get; set; }

        public OrderStore()
        {
            Items = new List<OrderStoreItem>();
        }
    }

    public class OrderStoreItem : OrderBinding
    {
        public Guid OrderId { get; set; }
    }
}
