/*
 * Implements the order binding store in process memory through static fields, so every instance
 * shares one dictionary of bindings, one skip list and one in-use order. Binding and the skip list
 * are guarded by a single lock, while the in-use marker is a plain static field read and written
 * without it. Remove clears all three traces of an order at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;

namespace Brarovo.Front.Api.Fenvera.Core.Store
{
    public class MemoryCasheOrderBindingService : IOrderBindingService
    {
        static readonly object Obj = new object();
        static readonly Dictionary<Guid, OrderBinding> Binding = new Dictionary<Guid, OrderBinding>();

        static List<Guid> _skipOrders = new List<Guid>();

        static Guid _orderInUse = Guid.Empty;

        public User GetUser(Guid orderId)
        {
            lock (Obj)
            {
                return !Binding.ContainsKey(orderId) ? null : Binding[orderId].User;
            }
        }

        public void SetOrderInUse(Guid orderId)
        {
            // Only one order can be in use: setting a new id replaces the previous one.
            _orderInUse = orderId;
        }

        public bool OrderIsInUse(Guid orderId)
        {
            return _orderInUse == orderId;
        }

        public void SetSkipOrder(Guid orderId)
        {
            lock (Obj)
            {
                if (!_skipOrders.Contains(orderId))
                    _skipOrders.Add(orderId);
            }
        }

        public bool OrderIsChecked(Guid orderId)
        {
            lock (Obj)
            {
                // True once the order has a binding or has been marked skipped, so either path
                // counts as handled.
                return Binding.ContainsKey(orderId) || _skipOrders.Contains(orderId);
            }
        }

        public OrderBinding GetBinding(Guid orderId)
        {
            lock (Obj)
            {
                return !Binding.ContainsKey(orderId) ? null : Binding[orderId];
            }
        }

        public void AddBinding(Guid orderId, User user, decimal sum)
        {
            lock (Obj)
            {
                // An existing binding is replaced by a fresh object rather than updated, so
                // PaymentAdded, IsOperationSend, IsSubmitted and CardResponse reset to their
                // defaults.
                if (Binding.ContainsKey(orderId))
                {
                    Binding[orderId] = new OrderBinding {User = user, Sum = sum, IsChange = false};
                    return;
                }

                Binding.Add(orderId, new OrderBinding {User = user, Sum = sum, IsChange = false});
            }
        }

        public void SaveBinding(Guid orderId, OrderBinding binding)
        {
        }

        public void SaveUserInfo(Guid orderId, User user)
        {
            lock (Obj)
            {
                // With no existing binding the user is dropped; no binding is created.
                if (Binding.ContainsKey(orderId))
                {
                    Binding[orderId].User = user;
                }
            }
        }

        public void Remove(Guid orderId)
        {
            lock (Obj)
            {
                // Dictionary.Remove does nothing for an unknown key, so removing an unbound order
                // is allowed.
                Binding.Remove(orderId);

                if (_skipOrders.Contains(orderId))
                    _skipOrders.Remove(orderId);

                if (_orderInUse == orderId)
                    _orderInUse = Guid.Empty;
            }
        }

    }
}
