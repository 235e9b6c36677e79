/*
 * Exposes order and menu endpoints that mostly look up an order in the order cache or build one
 * from a request DTO, then answer with JSON or an empty 204 response. Editing actions pass the
 * authenticated user's credentials taken from Context, which the hosting module sets before the
 * action runs. The menu provider and the order reader, editor and creator are resolved from the
 * service provider when used, not held in fields.
 */
namespace WaiterServer.Application.WebApi.Controllers
{
    using Application.Factories;
    using Application.MenuService;
    using Application.Orders;
    using Domain.Models;
    using Infrastructure.HttpHost.NancyExtensions;
    using Infrastructure.Orders;
    using Microsoft.Extensions.DependencyInjection;
    using Nancy;
    using Brarovo.Front.Api;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Waiter.Shared.Domain;
    using Waiter.Shared.Domain.Food;
    using Waiter.Shared.Dto;

    public class LegacyController : PluginController
    {
        private readonly IOrderCache _orderCache;
        private readonly IServiceProvider _services;

        public LegacyController(IServiceProvider services, IOrderCache orderCache)
        {
            _services = services;
            _orderCache = orderCache;
        }

        /// <summary>
        /// Each property calls GetRequiredService on every read, so a missing registration throws
        /// at that point rather than when the controller is built, and the returned instance's
        /// lifetime follows its registration.
        /// </summary>
        private IMenuProvider MenuProvider => _services.GetRequiredService<IMenuProvider>();
        private IOrderEditor OrderEditor => _services.GetRequiredService<IOrderEditor>();
        private IOrderCreator OrderCreator => _services.GetRequiredService<IOrderCreator>();
        private IOrderReader OrderReader => _services.GetRequiredService<IOrderReader>();
        
        public Task<Response> GetTerminalInfo()
        {
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var terminal = PluginContext.Operations.GetHostTerminalsGroup();
            
            // The response combines the host restaurant's company name with the host terminal
            // group's name.
            return AsJson(new Terminal(restaurant.CompanyName, terminal.Name)).AsTask();
        }

        public Task<Response> GetMenu()
        {
            return AsJson(MenuProvider.Menu).AsTask();
        }

        public async Task<Response> OrderProto(Guid orderId, CancellationToken token)
        {
            var orderDto = await OrderReader.GetOrder(orderId).ConfigureAwait(false);

            return AsJson(orderDto);
        }

        public async Task<Response> OrderByCardNumberProto(string cardNumber, CancellationToken token)
        {
            var orderDto = await OrderReader.GetOrderByCilentCard(cardNumber);

            return AsJson(orderDto);
        }

        public Task<Response> SaveNewOrderProto(SaveOrderDto saveOrderDto)
        {
            // The stop list holds one StopListProduct per host remaining-amount entry, with the
            // product id and its remaining amount. It is returned together with the new order in
            // one session result.
            var session = new QuickEditingSessionResult()
            {
                Stoplist = PluginContext.Operations.GetProductsRemainingAmounts().Select(x => new StopListProduct(x.Key.Id, x.Value)).ToList(),
            };
            // The order is created under the current user's credentials, then OrderFactory
            // converts it into the form placed in the session.
            var order = OrderCreator.CreateOrder(saveOrderDto, Context.CurrentUser.GetCredentials());
            session.Order = OrderFactory.Create(order);

            return AsJson(session).AsTask();
        }

        public Task<Response> DeleteOrder(Guid orderId, CancellationToken token)
        {
            // The editor receives the cached order object, not the id; the cook, serve and unserve
            // actions below use the same lookup-then-edit pattern.
            var order = _orderCache.Find(orderId);
            OrderEditor.DeleteOrder(order, Context.CurrentUser.GetCredentials());

            return NoContent().AsTask();
        }

        public Task<Response> CookCourse(ServeCourseDto serveCourseDto)
        {
            var order = _orderCache.Find(serveCourseDto.OrderId);
            OrderEditor.CookCourse(order, serveCourseDto.Course, Context.CurrentUser.GetCredentials());

            return NoContent().AsTask();
        }

        public Task<Response> CookProduct(CookProductDto cookProductDto)
        {
            var order = _orderCache.Find(cookProductDto.OrderId);
            OrderEditor.CookProduct(order, Context.CurrentUser.GetCredentials(), cookProductDto.ProductId);

            return NoContent().AsTask();
        }

        public Task<Response> Serve(ServeProductDto serveProductDto)
        {
            var order = _orderCache.Find(serveProductDto.OrderId);
            OrderEditor.ServeOrderCookingItem(order, Context.CurrentUser.GetCredentials(), serveProductDto.OrderItemId);

            return NoContent().AsTask();
        }

        public Task<Response> Unserve(ServeProductDto dto)
        {
            var order = _orderCache.Find(dto.OrderId);
            OrderEditor.UnserveOrderCookingItem(order, Context.CurrentUser.GetCredentials(), dto.OrderItemId);

            return NoContent().AsTask();
        }

        public Task<Response> SaveOrderProto(SaveOrderDto saveOrderDto)
        {
            OrderEditor.SaveOrder(Context.CurrentUser.GetCredentials(), saveOrderDto);

            // Saving answers with an empty EditingSessionResult, so the saved order is not sent
            // back and has to be read again through OrderProto.
            return AsJson(new EditingSessionResult()).AsTask();
        }

        /// <summary>
        /// Unlike the other actions, this returns the DTO itself rather than a Response, so the
        /// caller does the serialization.
        /// </summary>
        public Task<MenuDateResponseDto> GetMenuDate()
        {
            var date = new MenuDateResponseDto(MenuProvider.Menu.Date);

            return Task.FromResult(date);
        }
    }
}
