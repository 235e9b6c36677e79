/*
 * Maps one asynchronous POST under api/external/ that reads a LoyaltyPlantRequestDto from the
 * request body and passes it to LoyaltyPlantController.QuickResponseCode.
 */
using System;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules;

public class ExternalModule: SecureNancyModule<LoyaltyPlantController>
{
    public ExternalModule(IServiceProvider services) : base(services, "api/external/")
    {
        Post["loyaltyPlant/quickresponsecode", true] = (p, ct) => HandleRequest(x => x.QuickResponseCode(FromBody<Waiter.Shared.Dto.LoyaltyPlantRequestDto>()));
    }
}
