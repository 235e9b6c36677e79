/*
 * Forwards a QR code scanned for an order to the LoyaltyPlant integration and returns the
 * integration's result as JSON. The order id and QR value are logged before the request is sent.
 */
using Microsoft.Extensions.Logging;
using Nancy;
using System.Threading.Tasks;
using Waiter.Shared.Dto;
using WaiterServer.Application.Integrations.LoyaltyPlant;
using WaiterServer.Infrastructure.Logging;
namespace WaiterServer.Application.WebApi.Controllers
{
  public class LoyaltyPlantController : PluginController
  {
    private readonly ILogger<LoyaltyPlantController> _logger = LogHost.GetLogger<LoyaltyPlantController>();
    private readonly LoyaltyPlantIntegration _integration;

    public LoyaltyPlantController(LoyaltyPlantIntegration integration)
    {
      _integration = integration;
    }

    public async Task<Response> QuickResponseCode(LoyaltyPlantRequestDto dto)
    {
      _logger.LogInformation($"LoyaltyPlantQrc - Sending request to LP. OrderId: {dto.OrderId}, Qr: {dto.QrCode}.");
      
      // ConfigureAwait(false) lets the continuation that serializes the result run without the
      // captured context.
      return AsJson(await _integration.Execute(dto).ConfigureAwait(continueOnCapturedContext: false));
    }
  }
}
