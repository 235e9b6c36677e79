/*
 * Starts a banquet for a reserve looked up by the route's banquet id, choosing the service call by
 * whether the reserve already carries an order.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using Brarovo.Front.Api;
using WaiterServer.Application.Banquets;
using WaiterServer.SelfHost.WebApi.Attributes;
using WaiterServer.SelfHost.WebApi.Middlewares.Security;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Network.DTO;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2
{
    [RoutePrefix("api/v2/banquets/{banquetId}")]
    public partial class BanquetV2Controller : RestApiController
    {
        private readonly IBanquetService _banquetService;

        public BanquetV2Controller(IBanquetService banquetService, IOperationService operationService)
        {
            _banquetService = banquetService;
            _operationService = operationService;
        }

        [Route("start")]
        [HttpPost]
        public Order Start(
            [Required] Guid banquetId,
            [Required] ActivateReserveRequestDto requestDto
        )
        {
            var reserve = _operationService.GetReserveById(banquetId);
            // A reserve with an order starts the banquet around that order; otherwise the optional
            // order type id from the body is passed, and it is null when the body has no
            // OrderType.
            return reserve.Order != null
                ? _banquetService.StartBanquetWithOrder(reserve, User.Credentials)
                : _banquetService.StartBanquetWithoutOrder(reserve, requestDto.OrderType?.Id, User.Credentials);
        }
    }
}
