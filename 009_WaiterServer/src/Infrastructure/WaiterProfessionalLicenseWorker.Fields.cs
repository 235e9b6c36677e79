using Brarovo.Front.Api;

// The missing half of the partial class: the field its constructor sets.
namespace WaiterServer.Infrastructure
{
    public partial class WaiterProfessionalLicenseWorker
    {
        private readonly IOperationService operationService;
    }
}
