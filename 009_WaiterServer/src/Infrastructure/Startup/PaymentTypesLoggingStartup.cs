/*
 * At host start, logs the payment types that Card5PaymentProcessor returns, or a separate message
 * when there are none. Stopping does nothing.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WaiterServer.Application.Integrations.Card5;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Startup
{
    public class PaymentTypesLoggingStartup : IHostedService
    {
        private readonly ILogger<PaymentTypesLoggingStartup> _logger = LogHost.GetLogger<PaymentTypesLoggingStartup>();

        public Task StartAsync(CancellationToken cancellationToken)
        {
            LogCard5WaiterPaymentTypes();
            return Task.CompletedTask;
        }

        /// <summary>
        /// ToList materialises the lines once so that Any and string.Join don't query the processor
        /// twice; each line looks like "Name (Id).".
        /// </summary>
        private void LogCard5WaiterPaymentTypes()
        {
            var paymentTypes = Card5PaymentProcessor.GetPaymentTypes().Select(x => $"{x.Name} ({x.Id}).").ToList();
            if (paymentTypes.Any())
            {
                _logger.LogInformation("Card5 (Waiter) payment types:\n{paymentTypes}", string.Join("\n", paymentTypes));
            }
            else
            {
                _logger.LogInformation("No '{paymentTypeName}' payment types found.", "Card5 (Waiter)");
            }
        }
    
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
