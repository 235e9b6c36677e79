/*
 * Contract for the current menu, product lookup by barcode, descriptions by id, and menu updates
 * run at once or in the background.
 */
using System;
using Brarovo.Front.Api.Data.Assortment;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Application.MenuService
{
    public interface IMenuProvider
    {
        Waiter.Shared.Domain.MenuAggregate.Menu Menu { get; }
        IProduct GetProductByBarcode(string barcode);
        ProductDescription GetProductDescription(Guid id);
        bool TryUpdateMenu();
        bool TryStartUpdateMenuInBackground();
    }
}
