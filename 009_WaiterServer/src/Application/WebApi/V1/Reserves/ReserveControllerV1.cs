/*
 * Activates a reserve by turning it into an order, reached through POST
 * api/v1/reserves/{reserveId}/activate. The controller loads the reserve, builds a save request
 * from it and asks the order creator to create an order from the reserve. When that fails with the
 * specific banquet constraint violation, it falls back to a separate path. That path creates a
 * plain order, links the reserve's client, binds the reserve to the front order and starts the
 * banquet. Both paths answer with the new order's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nancy;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Orders;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Application.WebApi.Modules;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using Waiter.Shared.Domain;
using Waiter.Shared.Dto;
using Waiter.Shared.Resources;

namespace WaiterServer.Application.WebApi.V1.Reserves
{
    /// <inheritdoc />
    public class ReserveControllerV1 : PluginController
    {
        /// <summary>
        /// Compared with == in the catch filter of ActivateReserve, so any difference in the thrown
        /// message's wording lets the exception propagate instead of taking the banquet path.
        /// </summary>
        private const string _banquetWithoutOrderException =
            "Cannot close banquet. Closing reserve and creating order is meaningless for banquets, " +
            "which are intended to coexist with orders.";

        private readonly IOperationService _operations;
        private readonly IOrderCreator _orderCreator;
        private readonly IOrderEditor _orderEditor;

        /// <inheritdoc />
        public ReserveControllerV1(
            IOrderCreator orderCreator,
            IOrderEditor orderEditor,
            IOperationService operations)
        {
            _orderCreator = orderCreator;
            _orderEditor = orderEditor;
            _operations = operations;
        }

        public Task<ActivateReserveResponseDto> ActivateReserve(Guid reserveId, ActivateReserveRequestDto requestDto)
        {
            var liteReserve = _operations.GetReserveById(reserveId);
            var saveOrderDto = CreateSaveOrderDto(requestDto, liteReserve);

            // Any other exception, including constraint violations with a different message,
            // propagates to the caller.
            try
            {
                var order = _orderCreator.CreateOrderFromReserve(liteReserve, saveOrderDto, Context.CurrentUser.GetCredentials());
                return Task.FromResult(new ActivateReserveResponseDto(order.Id));
            }
            catch (ConstraintViolationException e) when (e.Message == _banquetWithoutOrderException)
            {
                return StartBanquetWithoutOrder(saveOrderDto, liteReserve);
            }
        }

        /// <summary>
        /// Original takes the reserve's guest count, the requested order type and the reserve's
        /// tables converted by TableFactory; Changed holds exactly one guest with a fresh id, named
        /// by formatting the translated guest word followed by 1.
        /// </summary>
        private static SaveOrderDto CreateSaveOrderDto(ActivateReserveRequestDto requestDto,
            IReserve reserve)
        {
            return new SaveOrderDto
            {
                Original = new Order(reserve.GuestsCount)
                {
                    OrderType = requestDto.OrderType,
                    Tables = reserve.Tables.Select(TableFactory.Create).ToList()
                },
                Changed = new SavedOrder
                {
                    Guests = new List<SavedGuest>
                    {
                        new SavedGuest
                        {
                            Id = Guid.NewGuid(),
                            Name = string.Format("{0} {1}", Translate.guest, 1)
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Reuses the same save DTO to create an ordinary order, then links the reserve's client to
        /// it. The front order is fetched by the id the created order carries, so CreateOrder must
        /// succeed before the reserve can be bound and the banquet started as the current user.
        /// </summary>
        private Task<ActivateReserveResponseDto> StartBanquetWithoutOrder(SaveOrderDto saveOrderDto, IReserve reserve)
        {
            var credentials = Context.CurrentUser.GetCredentials();
            var pluginOrder = _orderCreator.CreateOrder(saveOrderDto, credentials);
            _orderEditor.LinkClient(pluginOrder, reserve.Client.Id, credentials);

            var frontOrder = _operations.GetOrderById(pluginOrder.FrontOrder.Id);
            _operations.BindReserveToOrder(reserve, frontOrder, credentials);
            var user = _operations.GetUser(credentials);
            _operations.StartBanquet(reserve, user, credentials);
            return Task.FromResult(new ActivateReserveResponseDto(pluginOrder.Id));
        }
    }

    /// <inheritdoc />
    public class ReserveModuleV1 : SecureNancyModule<ReserveControllerV1>
    {
        /// <inheritdoc />
        public ReserveModuleV1(IServiceProvider services) : base(services, "api/v1/reserves/{reserveId}")
        {
            // new Guid throws on a malformed reserveId segment; the body is read as
            // ActivateReserveRequestDto.
            Post["activate", true] = (p, ct) =>
                               HandleRequest(x => x.ActivateReserve(new Guid(p.reserveId),
                                   FromBody<ActivateReserveRequestDto>()));
        }
    }
}
