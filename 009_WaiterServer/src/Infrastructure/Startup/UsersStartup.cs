/*
 * Hosted service that, on start, loads the front's users and passes each one with an open session
 * to the user repository.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;
using WaiterServer.Infrastructure.Users;

namespace WaiterServer.Infrastructure.Startup
{
    public partial class UsersStartup : IHostedService
    {
        private readonly IUserRepository _repository;

        public UsersStartup(IOperationService operations, IUserRepository repository)
        {
            _operations = operations;
            _repository = repository;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The work runs on the thread pool, and the returned task completes once every
            // open-session user has been updated.
            return Task.Run(InitializeUsers);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping has nothing to undo.
            return Task.CompletedTask;
        }

        private void InitializeUsers()
        {
            var users = _operations.GetUsers();
            var usersWithOpenSession = users.Where(x => x.IsSessionOpen);
            foreach (var user in usersWithOpenSession)
            {
                _repository.Update(user);
            }
        }
    }
}
