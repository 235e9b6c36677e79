/*
 * Sends orders, upsales and food pairing configurations to the waiter cloud, each through its own
 * endpoint run by the shared HTTP context. Every call catches, logs and never rethrows failures,
 * so callers get a completed task whether or not the post succeeded.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.Data.Orders;
using WaiterCloudClient.Models;
using WaiterCloudClient.Network.Endpoints;
using WaiterCloudClient.Network.HttpContexts;

namespace WaiterCloudClient.Services
{
	internal class WaiterCloudService : IWaiterCloudService
	{
		private readonly WaiterCloudHttpClientContext _waiterCloudHttpClientContext;
		private readonly ILogger<WaiterCloudService> _logger;

		public WaiterCloudService(WaiterCloudHttpClientContext waiterCloudHttpClientContext, ILogger<WaiterCloudService> logger)
		{
			_waiterCloudHttpClientContext = waiterCloudHttpClientContext;
			_logger = logger;
		}

		public async Task SendOrder(OrderDto order)
		{
			try
			{
				// ConfigureAwait(false) lets the code after the await run on any thread, so
				// logging does not wait on the caller's synchronization context.
				await _waiterCloudHttpClientContext.RunEndpoint(new PostOrderEndpoint(order)).ConfigureAwait(false);
				_logger.LogInformation("Order sent successfully");
			}
			catch (Exception e)
			{
				// Catching Exception also swallows cancellation. The order is not retried, so the
				// log is the only record of the failure.
				_logger.LogError(e, "Order sent failed");
			}
		}

		public async Task SendUpsale(UpsaleDto upsale)
		{
			try
			{
				await _waiterCloudHttpClientContext.RunEndpoint(new PostUpsaleEndpoint(upsale)).ConfigureAwait(false);
				_logger.LogInformation("Upsale sent successfully");
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Upsale sent failed");
			}
		}
		
		public async Task SendFoodPairingsConfiguration(FoodPairingsConfigurationDto foodPairingsConfigurationDto)
		{
			try
			{
				await _waiterCloudHttpClientContext
					.RunEndpoint(new PostFoodPairingsConfigurationEndpoint(foodPairingsConfigurationDto)).ConfigureAwait(false);
				_logger.LogInformation("Food pairing configuration sent successfully");
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Food pairing configuration sent failed");
			}
		}
	}
}
