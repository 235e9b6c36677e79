/*
 * Supplies food reference data from the front API. It returns the stop list of products with
 * remaining amounts, and the active removal types converted to deletion reasons, both as completed
 * tasks.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Waiter.Shared.Domain.Food;
using WaiterServer.Application.Factories;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.V1.Food
{
    public class FoodControllerV1 : PluginController
    {
        private readonly IOperationService _operations;

		public FoodControllerV1(IOperationService operations)
        {
            _operations = operations;
        }

        public Task<StopList> GetStopList()
        {
            // Each entry of the remaining-amounts map becomes one stop-list item holding the
            // product's id and its remaining amount.
            var stopListProducts = _operations.GetProductsRemainingAmounts()
                .Select(x => new StopListProduct(x.Key.Id, x.Value)).ToList();
            return Task.FromResult(new StopList(stopListProducts));
        }

        public Task<IReadOnlyList<DeletionReason>> GetDeletionReasons()
        {
            // Each active removal type becomes one reason through DeletionReasonFactory, in the
            // order the service returns them.
            var deletionReasons =
                _operations.GetActiveRemovalTypes().Select(DeletionReasonFactory.Create).ToList();

            return Task.FromResult<IReadOnlyList<DeletionReason>>(deletionReasons);
        }
    }
}
