/*
 * Exposes one endpoint, POST api/external/loyaltyPlant/quickresponsecode. It logs the order id and
 * QR code, then hands the DTO to LoyaltyPlantIntegration.Execute. The integration's task is
 * returned directly, so the response body is whatever Execute produces, and its failures propagate
 * to the caller.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Web.Http;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Integrations.LoyaltyPlant;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.SelfHost.WebApi.Controllers.NoVersion
{
    [RoutePrefix("api/external")]
    public class LoyaltyPlantController : RestApiController
    {
        LoyaltyPlantIntegration _integration;
        private readonly ILogger<LoyaltyPlantController> _logger;

        public LoyaltyPlantController(LoyaltyPlantIntegration integration)
        {
            _integration = integration;
            _logger = LogHost.GetLogger<LoyaltyPlantController>();
        }

        [Route("loyaltyPlant/quickresponsecode")]
        [HttpPost]
        public Task<LoyaltyPlantResponseDto> QuickResponseCode([Required] LoyaltyPlantRequestDto dto)
        {
            // The raw QR code value is written into the log message along with the order id.
            _logger.LogInformation($"LoyaltyPlantQrc - Sending request to LP. OrderId: {dto.OrderId}, Qr: {dto.QrCode}.");
            return _integration.Execute(dto);
        }
    }
}
