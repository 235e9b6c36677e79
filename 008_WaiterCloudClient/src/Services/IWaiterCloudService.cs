/*
 * Contract for sending orders, upsales and food pairings configurations to the waiter cloud, each
 * as a task.
 */
using System.Threading.Tasks;
using WaiterCloudClient.Models;

namespace WaiterCloudClient.Services
{
	public interface IWaiterCloudService
	{
		Task SendOrder(OrderDto order);

		Task SendUpsale(UpsaleDto upsale);

		Task SendFoodPairingsConfiguration(FoodPairingsConfigurationDto foodPairingsConfigurationDto);
	}
}
