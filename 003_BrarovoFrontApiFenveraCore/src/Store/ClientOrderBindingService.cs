/*
 * Implements the order binding store by calling a remote service over HTTP. Each method builds a
 * URL from the base address and the order id, sends a GET or POST through one HttpClientService
 * and waits on .Result, so every call blocks the calling thread until the reply arrives. Every
 * method logs the exception text and rethrows it, so callers see HTTP and remote errors directly;
 * exceptions surfaced through .Result arrive wrapped in AggregateException.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;

namespace Brarovo.Front.Api.Fenvera.Core.Store
{
    public class ClientOrderBindingService : IOrderBindingService
    {
        private readonly string _serviceUrl;
        private readonly ILogger _logger;

        private IHttpClientService _httpService;

        /// <summary>
        /// serviceUrl prefixes every request, so a trailing slash on it would give a double slash
        /// before api.
        /// </summary>
        public ClientOrderBindingService(string serviceUrl, ILogger logger)
        {
            _serviceUrl = serviceUrl;
            _logger = logger;

            _httpService = new HttpClientService();
        }

        public void AddBinding(Guid orderId, User user, decimal sum)
        {
            try
            {
                // The decimal is formatted with the current culture and any comma is replaced by a
                // dot, so a culture with a comma separator still sends 12,5 as sum=12.5; the reply
                // flag is not inspected.
                var result = _httpService.PostAsync<User, bool>(
                    $"{_serviceUrl}/api/binding/add-binding?orderId={orderId}&sum={sum.ToString().Replace(',', '.')}", user,
                    new Dictionary<string, string>(), false).Result;
            }
            catch (Exception ex)
            {
                // Logs the full exception with its stack trace; the bare throw then keeps the
                // original stack.
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public void SaveUserInfo(Guid orderId, User user)
        {
            try
            {
                // Sends the whole User as the JSON body, with the order id in the query string.
                var result = _httpService.PostAsync<User, bool>($"{_serviceUrl}/api/binding/save-user-info?orderId={orderId}",
                    user, new Dictionary<string, string>(), false).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public void SaveBinding(Guid orderId, OrderBinding binding)
        {
            try
            {
                var result = _httpService.PostAsync<OrderBinding, bool>($"{_serviceUrl}/api/binding/save-binding?orderId={orderId}",
                    binding, new Dictionary<string, string>(), false).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public void Remove(Guid orderId)
        {
            try
            {
                // The order id travels in the query string; Guid.Empty only fills the body
                // parameter and carries no order.
                var result = _httpService.PostAsync<Guid, bool>($"{_serviceUrl}/api/binding/remove?orderId={orderId}",
                    Guid.Empty, new Dictionary<string, string>(), false).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public OrderBinding GetBinding(Guid orderId)
        {
            try
            {
                // Returns whatever the service reply deserializes into as OrderBinding; what an
                // unknown order yields depends on that reply.
                return _httpService.GetAsync<OrderBinding>($"{_serviceUrl}/api/binding/get-binding?orderId={orderId}",
                        new Dictionary<string, string>())
                    .Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public User GetUser(Guid orderId)
        {
            try
            {
                return _httpService.GetAsync<User>($"{_serviceUrl}/api/binding/get-user?orderId={orderId}",
                    new Dictionary<string, string>()).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public bool OrderIsInUse(Guid orderId)
        {
            try
            {
                // Read as a bool from the service reply; failures rethrow instead of defaulting to
                // false, so callers must handle the exception.
                return _httpService.GetAsync<bool>($"{_serviceUrl}/api/binding/order-is-in-use?orderId={orderId}",
                    new Dictionary<string, string>()).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public void SetOrderInUse(Guid orderId)
        {
            try
            {
                // Same query-string pattern as Remove; the remote store, not this object, keeps
                // which order is in use.
                var result = _httpService.PostAsync<Guid, bool>($"{_serviceUrl}/api/binding/set-order-in-use?orderId={orderId}",
                    Guid.Empty, new Dictionary<string, string>(), false).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public bool OrderIsChecked(Guid orderId)
        {
            try
            {
                // As in OrderIsInUse, errors propagate rather than counting as unchecked.
                return _httpService.GetAsync<bool>($"{_serviceUrl}/api/binding/order-is-checked?orderId={orderId}",
                    new Dictionary<string, string>()).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

        public void SetSkipOrder(Guid orderId)
        {
            try
            {
                // Marks the order as skipped remotely; the Guid.Empty body carries no data.
                var result = _httpService.PostAsync<Guid, bool>($"{_serviceUrl}/api/binding/set-skip-order?orderId={orderId}",
                    Guid.Empty, new Dictionary<string, string>(), false).Result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());

                throw;
            }
        }

    }
}
