using Brarovo.Front.Api;

namespace WaiterServer.Application.LoyaltySystems.ExternalLoyalty
{
    // The missing half of the partial class: the field its constructor sets.
    public partial class ExternalLoyaltySystem
    {
        private readonly IOperationService _operationService;
    }
}
