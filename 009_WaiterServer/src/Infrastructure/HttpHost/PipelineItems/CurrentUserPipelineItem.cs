/*
 * Sets the current user from the WaiterId request header when that waiter holds a license slot,
 * and checks that the user's personal session is open.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nancy;
using Brarovo.Front.Api;
using WaiterServer.Application.UserLicensing;

namespace WaiterServer.Infrastructure.HttpHost.PipelineItems
{
    [Transient]
    public class CurrentUserPipelineItem : BeforeRequestPipelineItem
    {
        private readonly ILicenseService _licenseService;
        private readonly IOperationService _operationService;
        private readonly ProblemDetailsPipelineItem _problemDetailsPipeline;

        public CurrentUserPipelineItem(ProblemDetailsPipelineItem problemDetailsPipeline, ILicenseService licenseService, IOperationService operationService) : base(problemDetailsPipeline, "CurrentUserPipelineItem")
        {
            _problemDetailsPipeline = problemDetailsPipeline;
            _licenseService = licenseService;
            _operationService = operationService;
        }

        protected override Task<Response?> HandleInternal(NancyContext context, CancellationToken token)
        {
            var headerWaiterId = context.Request.Headers["WaiterId"].FirstOrDefault();
            // With no header, or no license for that ID, the request continues without a current
            // user. A header that is not a valid GUID makes the Guid constructor throw, and the
            // base Handle turns that into an error response.
            if (!string.IsNullOrWhiteSpace(headerWaiterId) && _licenseService.HasLicense(new Guid(headerWaiterId), out var licenseSlot))
            {
                var requestUserIdentity = new RequestUserIdentity(licenseSlot.User, _operationService);
                // Throws when the session is closed, so the request ends with an error response
                // instead of reaching the route.
                requestUserIdentity.EnsureUserSessionIsOpen();
                context.CurrentUser = requestUserIdentity;
            }

            return Task.FromResult<Response?>(null);
        }
    }
}
