/*
 * Per-order store for a bound User and amount, plus two markers: the one order in use and the
 * orders marked to skip. It is implemented both over HTTP and in process memory.
 */
using System;
using Brarovo.Front.Api.Fenvera.Core.Models;

namespace Brarovo.Front.Api.Fenvera.Core.Store.Abstract
{
    public interface IOrderBindingService
    {
        void AddBinding(Guid orderId, User user, decimal sum);
        void SaveUserInfo(Guid orderId, User user);

        void SaveBinding(Guid orderId, OrderBinding binding);

        void Remove(Guid orderId);

        OrderBinding GetBinding(Guid orderId);

        User GetUser(Guid orderId);

        bool OrderIsInUse(Guid orderId);

        void SetOrderInUse(Guid orderId);

        bool OrderIsChecked(Guid orderId);

        void SetSkipOrder(Guid orderId);
    }
}
