/*
 * Copies the order type from the submitted original order onto a front order that has none yet. An
 * order type already set on the front order is never replaced.
 */
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.Orders.OrderEditors
{
    public static class ChangedOrderType
    {
        public static void ProcessOrderType(SaveOrderDto orders, IOrder currentFrontOrder, IEditSession session, ILogger logger)
        {
            // Both orders and Original may be null, which skips the step. A missing OrderType on
            // the original also leaves the front order unchanged.
            if (orders?.Original?.OrderType != null && currentFrontOrder.OrderType == null)
            {
                // Ищем тип заказа на сервере по Id и если он есть и активный - то назначем его в провайдер
                IOrderType orderType = PluginContext.Operations.GetOrderTypeById(orders.Original.OrderType.Id);
                if (orderType != null && orderType.IsActive)
                {
                    logger.LogInformation($"Set type='{orderType.Name}' for order with id='{currentFrontOrder.Id}'");
                    session.SetOrderType(orderType, currentFrontOrder);
                }
            }
        }
    }
}
