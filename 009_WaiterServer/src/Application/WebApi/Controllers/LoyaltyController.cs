/*
 * Handles loyalty requests for an order by delegating to the loyalty system. After a guest link or
 * unlink, it refreshes the order from the host to confirm the change. Most actions run inside a
 * logging scope tagged with the order id, so log lines written during the call carry it. A failed
 * confirmation is raised as an exception, not returned as an error response.
 */
using Microsoft.Extensions.Logging;
using Nancy;
using Brarovo.Front.Api;
using System;
using System.Threading.Tasks;
using Waiter.Shared.Dto;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Orders;
namespace WaiterServer.Application.WebApi.Controllers
{
  public class LoyaltyController : PluginController
  {
    private readonly ILogger<LoyaltyController> _logger = LogHost.GetLogger<LoyaltyController>();
    private readonly ILoyaltySystem _loyaltySystem;
    private readonly IOrderCache _ordersCache;
    private readonly IOperationService _operations;

    public LoyaltyController(ILoyaltySystem loyaltySystem, IOrderCache ordersCache, IOperationService operations)
    {
      _loyaltySystem = loyaltySystem;
      _ordersCache = ordersCache;
      _operations = operations;
    }

    public async Task<Response> Loyalty(WaiterUncheckinRequest dto)
    {
      using (_logger.BeginScope($"OrderId {dto.OrderId}"))
      {
        var result = await _loyaltySystem.GetLoyalty(dto.OrderId);
        return AsJson(result);
      }
    }

    public async Task<Response> UnlinkGuest(WaiterUncheckinRequest dto)
    {
      using (_logger.BeginScope($"OrderId {dto.OrderId}"))
      {
        await _loyaltySystem.Uncheckin(dto.OrderId, Context.CurrentUser.GetCredentials())
          .ConfigureAwait(continueOnCapturedContext: false);

        // After uncheckin, the cached order is refreshed through the operation service and its
        // Client is checked. A non-null client means a guest is still linked, and the call fails.
        var validationResult = _ordersCache.Find(dto.OrderId).UpdateFrontOrder(_operations).Client;
        if (validationResult != null)
        {
          throw new Exception($"UncheckinValidation Failed. No guest expected to be linked to order '{dto.OrderId}' and no errorMessage provided.");
        }

        return NoContent();
      }
    }

    public async Task<Response> LinkGuest(WaiterCheckinRequest dto)
    {
      using (_logger.BeginScope($"OrderId {dto.OrderId}"))
      {
        await _loyaltySystem.Checkin(dto.OrderId, dto.ScannedValue, Context.CurrentUser.GetCredentials());
        // The same refresh follows checkin, but here a null Client is the failure, because no
        // guest ended up linked to the order.
        var validationResult = _ordersCache.Find(dto.OrderId).UpdateFrontOrder(_operations).Client;
        if (validationResult == null)
        {
          throw new Exception("CheckinValidation Failed. No guest linked to order and no errorMessage provided.");
        }

        return NoContent();
      }
    }

    public async Task<PaymentLimitsResponseDto> GetPaymentLimits(Guid orderId)
    {
      using (_logger.BeginScope($"OrderId {orderId}"))
      {
        var response = await _loyaltySystem.GetPaymentLimits(orderId);
        // Bonus and deposit limits are logged as structured properties, and the response is
        // returned unchanged.
        _logger.LogInformation("Bonus limit: {bonus}, Deposit limit: {value}", response.BonusSum, response.DepositSum);
        
        return response;
      }
    }

    public async Task<LoyaltyResult> GetLoyaltyForOrder(Guid orderId)
    {
      var loyaltyResult = await _loyaltySystem.GetLoyaltyForOrder(orderId);
      // A null result becomes an empty LoyaltyResult, so callers always get an object.
      if (loyaltyResult == null)
      {
        loyaltyResult = new LoyaltyResult();
      }

      return loyaltyResult;
    }
  }
}
