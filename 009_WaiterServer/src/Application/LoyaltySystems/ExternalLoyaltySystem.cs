/*
 * Delegates every loyalty operation to an external HTTP service whose base URL and waiter pin come
 * from settings. Each method builds an endpoint object for an order-scoped path under that URL and
 * runs it through the shared HTTP client context, which returns the deserialized response. The
 * nested classes define the JSON request and response shapes. DefaultResponse carries an optional
 * message for the waiter, and LoyaltyResponse extends it with gift SKUs and wallets.
 */
using Arbus.Network.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api.Data.Security;
using Waiter.Shared.Domain;
using Waiter.Shared.Dto;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Application.LoyaltySystems
{
    [Transient]
    public class ExternalLoyaltySystem : ILoyaltySystem
    {
        /// <summary>
        /// Read through CurrentValue on every call, so a changed URL or pin applies to the next
        /// request without recreating this object.
        /// </summary>
        private readonly IOptionsMonitor<Infrastructure.ConfigJson.ExternalLoyaltySystem> _options;
        private readonly IHttpClientContext _httpContext;
        private readonly ILogger<ExternalLoyaltySystem> _logger = LogHost.GetLogger<ExternalLoyaltySystem>();

        public ExternalLoyaltySystem(IOptionsMonitor<Infrastructure.ConfigJson.ExternalLoyaltySystem> configuration, IHttpClientContext httpContext)
        {
            _options = configuration;
            _httpContext = httpContext;
        }

        public Task Checkin(Guid orderId, string scannedValue, ICredentials credentials)
        {
            _logger.LogInformation("Starting check-in {value}", scannedValue);
            // The request carries the scanned value and the waiter pin from the settings.
            var endpoint = new PostCheckinApiEndpoint(new Uri($"{_options.CurrentValue.Url}/orders/{orderId}/checkin"), new CheckinRequest(scannedValue, _options.CurrentValue.WaiterPin));
            return _httpContext.RunEndpoint(endpoint);
        }

        public async Task<WaiterLoyaltyResult> GetLoyalty(Guid orderId)
        {
            _logger.LogInformation("Try to get loyalty via external loyalty system.");
            var endpoint = new GetLoyaltyApiEndpoint(new Uri($"{_options.CurrentValue.Url}/orders/{orderId}/loyalty"));
            var loyaltyResponse = await _httpContext.RunEndpoint(endpoint);
            // A non-blank waiter message takes precedence: the result then holds only that
            // message, and any SKUs or wallets in the response are ignored.
            if (!string.IsNullOrWhiteSpace(loyaltyResponse.WaiterMessage))
            {
                return new WaiterLoyaltyResult(loyaltyResponse.WaiterMessage);
            }

            // Otherwise the SKU list becomes the gift products and the wallets pass through
            // unchanged; the null-forgiving operators assume both are present.
            return new WaiterLoyaltyResult(new LoyaltyResult { ProductGiftsSKU = loyaltyResponse.ProductSKUs! },
                    loyaltyResponse.UserWallets!);
        }

        public Task Uncheckin(Guid orderId, ICredentials credentials)
        {
            _logger.LogInformation("Start uncheckin guest with external system..");
            // Uses the same /checkin path as check-in, with only the pin in the body;
            // UncheckinApiEndpoint sets the HTTP method.
            var endpoint = new UncheckinApiEndpoint(new Uri($"{_options.CurrentValue.Url}/orders/{orderId}/checkin"), new UncheckinRequest(_options.CurrentValue.WaiterPin));
            return _httpContext.RunEndpoint(endpoint);
        }

        public Task<PaymentLimitsResponseDto> GetPaymentLimits(Guid orderId)
        {
            _logger.LogInformation("Get payment limits request to external loyalty system. Order: {orderId}", orderId);
            var endpoint = new PaymentLimitsApiEndpoint(new Uri($"{_options.CurrentValue.Url}/orders/{orderId}/paymentLimits"));
            return _httpContext.RunEndpoint(endpoint);
        }

        /// <summary>
        /// This system supplies no order-level loyalty, so callers always get null.
        /// </summary>
        public Task<LoyaltyResult?> GetLoyaltyForOrder(Guid orderId) => Task.FromResult<LoyaltyResult?>(null);

        public class DefaultResponse
        {
            public string? WaiterMessage { get; set; }

            public DefaultResponse(string? waiterMessage)
            {
                // A null message is rejected here. The parameterless constructor below leaves
                // WaiterMessage null, which is what PostCheckinApiEndpoint returns for a
                // successful check-in.
                WaiterMessage = waiterMessage ?? throw new ArgumentNullException(nameof(waiterMessage));
            }

            public DefaultResponse()
            {
            }
        }

        public class CheckinRequest
        {
            public string? Value { get; set; }
            public string? WaiterPin { get; set; }

            public CheckinRequest(string value, string waiterPin)
            {
                Value = value;
                WaiterPin = waiterPin;
            }

            /// <summary>
            /// Pin-only request that leaves Value null.
            /// </summary>
            public CheckinRequest(string waiterPin)
            {
                WaiterPin = waiterPin;
            }
        }

        public class UncheckinRequest
        {
            public string? WaiterPin { get; set; }

            public UncheckinRequest(string pin)
            {
                WaiterPin = pin;
            }
        }

        public class ClientDto
        {
            public Guid Id { get; }

            public string? Name { get; set; }

            public string? Comment { get; set; }

            public ClientDto(Guid id)
            {
                Id = id;
            }
        }

        /// <summary>
        /// Response of the loyalty GET; when the inherited WaiterMessage is set, GetLoyalty uses it
        /// in place of the loyalty data.
        /// </summary>
        public class LoyaltyResponse : DefaultResponse
        { 
            public List<string>? ProductSKUs { get; set; }

            public List<ClientWallet>? UserWallets { get; set; }
        }
    }
}
