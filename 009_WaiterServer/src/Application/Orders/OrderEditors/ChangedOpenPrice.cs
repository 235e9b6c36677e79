/*
 * Sets the submitted open price on a new product stub; only IOrderProductItemStub instances with
 * an OpenPrice value are changed, anything else passes through untouched.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Waiter.Shared.Dto;

namespace WaiterServer.Application.Orders.OrderEditors
{
    public static class ChangedOpenPrice
    {

        public static void TrySetOpenPrice(IOrderCookingItemStub newProductStub, IEditSession session, SavedOrderProduct newProduct, IOrder oldOrder)
        {
            if (newProductStub is IOrderProductItemStub productStub)
            {
                if (newProduct.OpenPrice.HasValue)
                {
                    session.SetOpenPrice(newProduct.OpenPrice.Value, productStub, oldOrder);
                }
            }
        }
    }
}
