/*
 * Maps HTTP verbs on api/v1/food-pairings onto the food-pairings service: GET lists pairings, POST
 * creates one from the body, and PUT and DELETE act on a guid id. Each action awaits the service
 * with ConfigureAwait(false) and wraps its result in an IHttpActionResult, so the service alone
 * decides what is stored and returned.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Http;
using FoodPairings.Services;
using Waiter.Shared.Network.DTO.FoodPairings;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.FoodPairings
{
    [RoutePrefix("api/v1/food-pairings")]
    public class FoodPairingsController : RestApiController
    {
        private readonly IFoodPairingsService _foodPairingsService;

        public FoodPairingsController(IFoodPairingsService foodPairingsService)
        {
            _foodPairingsService = foodPairingsService;
        }

        [Route("")]
        [HttpGet]
        public async Task<IHttpActionResult> GetFoodPairings()
        {
            var dto = await _foodPairingsService.GetFoodPairings().ConfigureAwait(false);
            return Ok(dto);
        }

        [Route("")]
        [HttpPost]
        public async Task<IHttpActionResult> CreateFoodPairing([Required] [FromBody] FoodPairingRequestDto requestDto)
        {
            var dto = await _foodPairingsService.CreateFoodPairing(requestDto).ConfigureAwait(false);
            return Ok(dto);
        }

        /// <summary>
        /// The guid route constraint means a non-guid id does not match this route, so the action
        /// only ever sees a parsed Guid.
        /// </summary>
        [Route("{id:guid}")]
        [HttpPut]
        public async Task<IHttpActionResult> UpdateFoodPairing([Required] Guid id, [Required] [FromBody] FoodPairingRequestDto requestDto)
        {
            var wasFound = await _foodPairingsService.UpdateFoodPairing(id, requestDto).ConfigureAwait(false);
            // The service's false result means no pairing had this id and becomes a 404 carrying
            // the id in its message; the cast gives both branches of the conditional a common
            // type.
            return wasFound
                ? (IHttpActionResult) Ok()
                : NotFound($"Food pairing with id {id} not found.");
        }

        [Route("{id:guid}")]
        [HttpDelete]
        public async Task<IHttpActionResult> DeleteFoodPairing([Required] Guid id)
        {
            var wasFound = await _foodPairingsService.DeleteFoodPairing(id).ConfigureAwait(false);
            // Same found or not-found mapping as the update: true gives an empty 200 and false
            // gives a 404.
            return wasFound
                ? (IHttpActionResult) Ok()
                : NotFound($"Food pairing with id {id} not found.");
        }
    }
}
