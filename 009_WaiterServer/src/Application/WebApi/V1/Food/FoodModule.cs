/*
 * Routes food requests under api/v1/food. GET stoplist returns the stop list and GET
 * deletionreasons returns the deletion reasons.
 */
using System;
using WaiterServer.Application.WebApi.Modules;

namespace WaiterServer.Application.WebApi.V1.Food
{
    public class FoodModule : SecureNancyModule<FoodControllerV1>
    {
        public FoodModule(IServiceProvider services)
            : base(services, "api/v1/food")
        {
            Get["stoplist", true] = (p, ct) => HandleRequest(x => x.GetStopList());
            Get["deletionreasons", true] = (p, ct) => HandleRequest(x => x.GetDeletionReasons());
        }
    }
}
