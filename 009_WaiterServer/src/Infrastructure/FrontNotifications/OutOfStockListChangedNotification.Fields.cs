using Microsoft.Extensions.Logging;

// The missing half of the partial class: the field its constructor sets.
namespace WaiterServer.Infrastructure.FrontNotifications
{
    public partial class OutOfStockListChangedNotification
    {
        private readonly ILogger<OutOfStockListChangedNotification> _logger;
    }
}
