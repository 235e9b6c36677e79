/*
 * Submits the operation bound to an order to the remote API at most once per order. SubmitOrder
 * loads the order and stops early if it is already marked in memory, is closed with no user, has
 * no operation id, or has a binding that is missing, being changed or already submitted.
 * TrySybmitOperation sends a confirm request with the host terminal's first point of sale. On any
 * non-OK status it asks whether to retry, and throws if the answer is no. On success it stores the
 * order with its user, records it in the in-memory status map and saves the binding as submitted,
 * so later calls stop early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Core.WPF;
using RestSharp;

namespace Brarovo.Front.Api.Fenvera.Services
{
    public sealed class SubmitOrderService
    {
        private readonly IOrderBindingService _bindingService;
        private readonly RestApi _client;
        private readonly StoreOrderService _storeOrderService;
        private readonly string _paymentName;
        /// <summary>
        /// Remembers which orders were submitted through this instance only; beyond its lifetime,
        /// the saved binding's IsSubmitted flag is what stops a second submission.
        /// </summary>
        private readonly Dictionary<Guid, bool> _submitStatusStorage = new Dictionary<Guid, bool>();

        public SubmitOrderService(IOrderBindingService bindingService, RestApi client,
            StoreOrderService storeOrderService, string paymentName)
        {
            _bindingService = bindingService;
            _client = client;
            _storeOrderService = storeOrderService;
            _paymentName = paymentName;
        }

        public void SubmitOrder(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // A true entry ends the call before the binding service is queried.
            if (_submitStatusStorage.TryGetValue(order.Id, out var isChecked) && isChecked)
            {
                return;
            }

            // Null when no payment's type name equals the configured payment name.
            var payment = order.Payments.FirstOrDefault(p => p.Type.Name == _paymentName);
            var user = _bindingService.GetUser(orderId);
            if (user == null && order.Status == Data.Orders.OrderStatus.Closed)
            {
                PluginContext.Log.Info(
                    "[SubmitOrderService] order is already closed, skip submit");
                return;
            }

            // A null user also returns here, because user?.OperationId is then null, as does an
            // operation id of 0.
            if (user?.OperationId == null || user.OperationId == 0)
            {
                PluginContext.Log.Info("[SubmitOrderService] operation id is 0, skip submit...");
                return;
            }

            if (user == null && payment == null)
            {
                PluginContext.Log.Info("[SubmitOrderService] no user, no payment, skip submit...");
                return;
            }

            var binding = _bindingService.GetBinding(orderId);
            PluginContext.Log.Info($"[SubmitOrderService] Recived binding: {binding}");
            // A missing binding, or one flagged IsChange, ends the call without a log entry.
            if (binding == null || binding.IsChange) return;
            if (binding.IsSubmitted)
            {
                PluginContext.Log.Info("[SubmitOrderService] order is already submitted, skip submit");
                return;
            }

            TrySybmitOperation(binding, user, orderId);
        }
        
        private void TrySybmitOperation(OrderBinding binding, User user, Guid orderId)
        {
            IRestResponse response;
            // Each pass re-reads the point of sale and resends; only an OK status leaves the loop,
            // and a declined retry throws before anything is stored or marked.
            while (true)
            {
                var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
                response = _client.SubmitOperation(new ConfirmRequest
                {
                    PointOfSale = pointOfSale,
                    User = user
                });

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    var repeatRes = YesNoWindow.Show(response.Content + "\nПовторить попытку?", "Fenvera");
                    if (repeatRes)
                    {
                        continue;
                    }

                    throw new Exception("Операция не подтверждена пользователем");
                }

                break;
            }
            
            PluginContext.Log.Info($"[SubmitOrderService] SubmitOperation complete");
            
            _storeOrderService.StoreOrder(new OrderStoreItem
            {
                OrderId = orderId,
                User = user
            });

            // An existing entry is set to true; an absent one is added as true.
            if (_submitStatusStorage.TryGetValue(orderId, out var status))
            {
                _submitStatusStorage[orderId] = true;
            }
            else
            {
                _submitStatusStorage.Add(orderId, true);
            }

            // Set and saved after the store step, so a later SubmitOrder call stops at its
            // IsSubmitted check.
            binding.IsSubmitted = true;
            _bindingService.SaveBinding(orderId, binding);
        }
    }
}
