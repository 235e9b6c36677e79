/*
 * Checks a marking code for a product and reports whether its sale is allowed, carrying the GTIN
 * when it is.
 */
using System;
using System.Web.Http;
using WaiterServer.Application.Marking;
using WaiterServer.Infrastructure.Logging;
using Microsoft.Extensions.Logging;
using Waiter.Shared.Network.DTO.MarkingVerification;

namespace WaiterServer.SelfHost.WebApi.Controllers.V2
{
    [RoutePrefix("api/v2/marking")]
    public class MarkingController : RestApiController
    {
        private readonly IMarkingProvider _markingProvider;

        public MarkingController(IMarkingProvider markingProvider)
        {
            _markingProvider = markingProvider;
        }

        [Route("verify")]
        [HttpGet]
        public IHttpActionResult VerifyMarkingCode(Guid productId, string markingCode)
        {
            var gtin = _markingProvider.VerifyMarkingCode(productId, markingCode);
            // A null GTIN means the sale is forbidden; both outcomes return 200 OK with different
            // bodies, and the cast gives the conditional's two Ok result types a common type.
            return gtin == null
                ? (IHttpActionResult)Ok<SaleIsForbiddenResponseDto>(new SaleIsForbiddenResponseDto())
                : Ok<SaleIsAllowedResponseDto>(new SaleIsAllowedResponseDto(gtin));
        }
    }
}
