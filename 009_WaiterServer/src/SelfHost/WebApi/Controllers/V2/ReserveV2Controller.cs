/*
 * Activates a reserve by creating an order from it with a single default guest. If order creation
 * refuses because the reserve is a banquet, the banquet is started without an order instead.
 * Either way the resulting order is logged and returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Exceptions;
using WaiterServer.Application.Banquets;
using WaiterServer.Application.Orders.OrderCreators;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.SelfHost.WebApi.Attributes;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Network.DTO.OrderCreation;
using Waiter.Shared.Resources;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2
{
    [RoutePrefix("api/v2/reserves/{reserveId}")]
    public partial class ReserveV2Controller : RestApiController
    {
        private readonly IOrderCreator _orderCreator;
        private readonly IBanquetService _banquetService;
        private readonly ILogger<ReserveV2Controller> _logger;
        /// <summary>
        /// Must match the creator's ConstraintViolationException message character for character,
        /// because the catch filter compares messages for equality; any difference in wording lets
        /// the exception propagate.
        /// </summary>
        private const string _banquetWithoutOrderException =
            "Cannot close banquet. Closing reserve and creating order is meaningless for banquets, which are intended to coexist with orders.";

        public ReserveV2Controller(IOrderCreator orderCreator, IBanquetService banquetService, IOperationService operations)
        {
            _orderCreator = orderCreator;
            _banquetService = banquetService;
            _operationService = operations;
            _logger = LogHost.GetLogger<ReserveV2Controller>();
        }

        [Route("activate")]
        [HttpPost]
        public Order ActivateReserve(
            [Required] Guid reserveId,
            [Required] ActivateReserveRequestDto requestDto
        )
        {
            var reserve = _operationService.GetReserveById(reserveId);
            // One guest named from the translated guest label followed by " 1", with an empty id
            // list.
            var guestsInfo = new List<GuestDto>(1)
            {
                new GuestDto($"{Translate.guest} {1}", new List<Guid>()),
            };
            try
            {
                var order = _orderCreator.CreateOrderFromReserve(guestsInfo, requestDto.OrderType?.Id, reserve, User.Credentials);
                LogOrderCreated(order.Order);
                return order.Order;
            }
            catch (ConstraintViolationException e) when (e.Message == _banquetWithoutOrderException)
            {
                // Starts the banquet without an order, passing the same optional order type id,
                // which is null when the body has no OrderType.
                var order = _banquetService.StartBanquetWithoutOrder(reserve, requestDto.OrderType?.Id, User.Credentials);
                LogOrderCreated(order);
                return order;
            }
        }

        private void LogOrderCreated(Order order)
        {
            _logger.LogInformation("Created {Order}.", order);
        }
    }
}
