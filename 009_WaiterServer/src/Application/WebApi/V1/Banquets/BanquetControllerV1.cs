/*
 * Starts a banquet through the front API. It finds the reserve by id, records a banquet start for
 * the calling user in a new edit session, submits that session and returns the id of the reserve's
 * order.
 */
using Nancy;
using Brarovo.Front.Api;
using System;
using System.Threading.Tasks;
using Waiter.Shared.Dto;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Infrastructure.HttpHost.NancyExtensions;

namespace WaiterServer.Application.WebApi.V1.Banquets
{
    public class BanquetControllerV1 : PluginController
    {
        private readonly IOperationService _operations;

        public BanquetControllerV1(IOperationService operations)
        {
            _operations = operations;
        }

        public Task<StartBanquetResponseDto> StartBanquet(Guid banquetId)
        {
            var reserve = _operations.GetReserveById(banquetId);

            var editSession = _operations.CreateEditSession();
            var credentials = Context.CurrentUser.GetCredentials();
            var user = _operations.GetUser(credentials);

            editSession.StartBanquet(reserve, user);
            // The same credentials that resolved the user are used to submit, so the change is
            // recorded under the caller.
            _operations.SubmitChanges(credentials, editSession);

            return Task.FromResult(new StartBanquetResponseDto(reserve.Order.Id));
        }
    }
}
