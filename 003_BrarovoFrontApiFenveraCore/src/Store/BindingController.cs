using System;
using System.Web.Http;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;

namespace Brarovo.Front.Api.Fenvera.Core.Store
{
    /// <summary>
    /// Binding server: the routes ClientOrderBindingService calls, kept in this process's memory
    /// store so every terminal that points at it shares the bindings.
    /// </summary>
    [RoutePrefix("api/binding")]
    public class BindingController : ApiController
    {
        private static readonly IOrderBindingService Store = new MemoryCasheOrderBindingService();

        [HttpPost, Route("add-binding")]
        public bool AddBinding(Guid orderId, decimal sum, [FromBody] User user)
        {
            Store.AddBinding(orderId, user, sum);
            return true;
        }

        [HttpPost, Route("save-user-info")]
        public bool SaveUserInfo(Guid orderId, [FromBody] User user)
        {
            Store.SaveUserInfo(orderId, user);
            return true;
        }

        /// <summary>
        /// The posted binding is a copy, so its values are written onto the stored one; as in the
        /// memory store, an order without a binding keeps none.
        /// </summary>
        [HttpPost, Route("save-binding")]
        public bool SaveBinding(Guid orderId, [FromBody] OrderBinding binding)
        {
            var stored = Store.GetBinding(orderId);
            if (stored == null || binding == null) return false;

            stored.User = binding.User;
            stored.Sum = binding.Sum;
            stored.IsChange = binding.IsChange;
            stored.PaymentAdded = binding.PaymentAdded;
            stored.IsOperationSend = binding.IsOperationSend;
            stored.IsSubmitted = binding.IsSubmitted;
            stored.CardResponse = binding.CardResponse;
            Store.SaveBinding(orderId, stored);
            return true;
        }

        [HttpPost, Route("remove")]
        public bool Remove(Guid orderId)
        {
            Store.Remove(orderId);
            return true;
        }

        [HttpPost, Route("set-order-in-use")]
        public bool SetOrderInUse(Guid orderId)
        {
            Store.SetOrderInUse(orderId);
            return true;
        }

        [HttpPost, Route("set-skip-order")]
        public bool SetSkipOrder(Guid orderId)
        {
            Store.SetSkipOrder(orderId);
            return true;
        }

        [HttpGet, Route("get-binding")]
        public OrderBinding GetBinding(Guid orderId) => Store.GetBinding(orderId);

        [HttpGet, Route("get-user")]
        public User GetUser(Guid orderId) => Store.GetUser(orderId);

        [HttpGet, Route("order-is-in-use")]
        public bool OrderIsInUse(Guid orderId) => Store.OrderIsInUse(orderId);

        [HttpGet, Route("order-is-checked")]
        public bool OrderIsChecked(Guid orderId) => Store.OrderIsChecked(orderId);
    }
}
