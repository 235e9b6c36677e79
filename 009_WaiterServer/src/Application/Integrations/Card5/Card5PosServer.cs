/*
 * Talks to the Card5 POS server through ICard5PosHttpContext by building endpoint objects and
 * running them. FindClient searches for a guest by phone, card number or card track under a Polly
 * retry policy that forces a POS-BIZ sync on the first retry. PayOrder first calls
 * GetPaymentLimits to learn what the order's wallets may cover and checks the requested sum
 * against them. It then trims the given wallets so their amounts add up to that sum before sending
 * the pay request.
 */
using System.Threading.Tasks;
using Arbus.Network;
using Arbus.Network.Exceptions;
using Microsoft.Extensions.Logging;
using Polly;
using System.Collections.Generic;
using System.Net;
using Polly.Retry;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Features.Card.Wallets2.DTOs;
using WaiterServer.Application.Integrations.Card5.Dto;
using WaiterServer.Application.Integrations.Card5.Endpoints;
using WaiterServer.Application.Integrations.Card5.Endpoints.GetPayments;
using WaiterServer.Application.Integrations.Card5.Endpoints.UpdateOrder;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.Integrations.Card5.Responses;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Infrastructure.Servers;
using WaiterServer.Infrastructure.Servers.Card5;
using System.Linq;
using System;
using Brarovo.Front.Api.Exceptions;
using Waiter.Shared.Network.DTO;
using Waiter.Shared.Resources;

namespace WaiterServer.Application.Integrations.Card5;

/// <summary>
/// Registered as transient, so each resolution yields a new instance; Card5PaymentProcessor
/// resolves it from a fresh scope for every payment.
/// </summary>
[Transient(typeof(ICard5PosServer))]
public class Card5PosServer : ICard5PosServer
{
    private readonly ICard5PosHttpContext _httpContext;
    private readonly Card5Advanced _cardAdvanced;
    /// <summary>
    /// Retries after the first FindClient attempt, so a lookup makes at most four attempts; with 3
    /// retries the first warning reports 3 attempts left.
    /// </summary>
    private const int _retryCount = 3;
    private readonly ILogger<Card5PosServer> _logger;

    public Card5PosServer(ICard5PosHttpContext httpContext, Card5Advanced cardAdvanced)
    {
        _httpContext = httpContext;
        _cardAdvanced = cardAdvanced;
        _logger = LogHost.GetLogger<Card5PosServer>();
    }

    public async Task<Card5Client> FindClient(string value)
    {
        // Retries when the server answers BadRequest or the lookup yields null.
        // ExecuteAndCaptureAsync does not throw: when the final outcome is a failure,
        // result.Result is null, so callers get null instead of an exception.
        var result = await Policy
                        .Handle<NetworkException>(e => e.StatusCode == HttpStatusCode.BadRequest)
                        .OrResult<Card5Client>(result => result == null)
                        .RetryAsync(_retryCount, ForceSyncAndWait)
                        .ExecuteAndCaptureAsync(() => FindGuest(value))
                        .ConfigureAwait(false);

        return result.Result;
    }

    /// <summary>
    /// Runs before each retry, with retryAttempt starting at 1: the first retry forces a sync and
    /// then waits, and later retries only wait one second.
    /// </summary>
    private async Task ForceSyncAndWait(DelegateResult<Card5Client> result, int retryAttempt)
    {
        _logger.LogWarning("Failed to find client. {attempts} attempts left.\n{error}", _retryCount - retryAttempt + 1, result.Exception.Message);
        if (retryAttempt == 1)
        {
            await ForcedSync().ConfigureAwait(false);
        }

        await Task.Delay(1000).ConfigureAwait(false);
    }

    private async Task<Card5Client> FindGuest(string value)
    {
        // The combined scope flags ask the server to match the single value against phone, card
        // number and card track at once.
        var authData = new AuthData(value, UserSearchScope.Phone | UserSearchScope.CardNumber | UserSearchScope.CardTrack);

        var endpoint = new FindGuestEndpoint(authData);
        var response = await _httpContext.RunEndpoint(endpoint).ConfigureAwait(false);

        return new Card5Client(response);
    }


    /// <summary>
    /// Bonus programs come from a first request with no program list. Deposit programs come from a
    /// second request naming the deposit program ids found in the first, made only when there are
    /// any. Both sets are mapped to CachedWallet.
    /// </summary>
    public async Task<List<CachedWallet>> GetPaymentLimits(Guid orderId)
    {
        _logger.LogInformation("Get payment limits for order on POS server.");

        var getPaymentsEndpoint = new GetPaymentsEndpoint(orderId, null);
        var limits = await _httpContext.RunEndpoint(getPaymentsEndpoint).ConfigureAwait(false);

        var result = limits.BonusPrograms().ToList();
        var depositProgramIds = limits.DepositPrograms().Select(x => x.Id);

        if (depositProgramIds.Any())
        {
            var getPaymentsWithDepositEndpoint = new GetPaymentsEndpoint(orderId, depositProgramIds.ToList());
            limits = await _httpContext.RunEndpoint(getPaymentsWithDepositEndpoint).ConfigureAwait(false);

            result.AddRange(limits.DepositPrograms());
        }

        return result.Select(CachedWalletFactory.Create)
                     .ToList();
    }

    public async Task PayOrder(decimal paymentSum, Guid orderId, Guid transactionId, List<CachedWallet> wallets)
    {
        _logger.LogInformation("Pay order {id}. Payment amount: {amount}. Wallets: {list}", orderId, paymentSum, string.Join(", ", wallets.Select(x => x.WalletId)));

        // Limits are fetched fresh from the POS server rather than taken from the wallets passed
        // in.
        var availableWallets = await GetPaymentLimits(orderId).ConfigureAwait(false);
        // The total is checked against wallets of the first wallet's program type and against the
        // given wallets. An empty wallet list throws here.
        var sameTypeWallets = availableWallets.Where(x => x.ProgramType == wallets.First().ProgramType);

        // Both totals must cover the sum. Example: a request of 100 against given wallets capped
        // at 60 and 30 fails here, since 90 < 100, even if the server's same-type wallets add up
        // to 100.
        if (sameTypeWallets.Sum(x => x.MaxPayment) < paymentSum || wallets.Sum(x => x.MaxPayment) < paymentSum)
        {
            throw new PaymentActionFailedException(Translate.CardNonSufficientFunds);
        }

        // ToList runs FilterWallets here, before the request is sent, and that overwrites
        // MaxPayment on the caller's own wallet objects.
        var endpoint = new PayEndpoint(new PayEndpoint.RequestDto(orderId, transactionId, FilterWallets().ToList()));

        // Walks the wallets in the given order, taking each one's full MaxPayment until the
        // remainder fits in a wallet, whose amount is cut to that remainder; wallets after the sum
        // reaches zero are left out. Example: 100 with wallets of 60, 70 and 50 sends 60 and 40
        // and drops the third.
        IEnumerable<CachedWallet> FilterWallets()
        {
            var sum = paymentSum;

            foreach (var wallet in wallets)
            {
                if (sum > 0)
                {
                    if (sum <= wallet.MaxPayment)
                    {
                        wallet.MaxPayment = sum;
                    }

                    sum -= wallet.MaxPayment;
                    yield return wallet;
                }
            }
        }

        await _httpContext.RunEndpoint(endpoint).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the endpoint task without awaiting it, using the same combined search scope as
    /// FindGuest.
    /// </summary>
    public Task<GetUserWalletsResponse> GetWallets(string credential)
    {
        _logger.LogInformation("Get user wallets.");
        var authData = new AuthData(credential, UserSearchScope.Phone | UserSearchScope.CardNumber | UserSearchScope.CardTrack);

        var endpoint = new GetUserWalletsEndpoint(authData);
        return _httpContext.RunEndpoint(endpoint);
    }

    public async Task<LoyaltyResult> UpdateOrder(Guid orderId)
    {
        var endpoint = new UpdateOrderEndpoint(orderId);
        var response = await _httpContext.RunEndpoint(endpoint).ConfigureAwait(false);
        // Only the loyalty part of the server response is passed back.
        return response.LoyaltyResult;
    }

    /// <summary>
    /// Also called from ForceSyncAndWait on the first retry of a client lookup.
    /// </summary>
    public Task ForcedSync()
    {
        _logger.LogInformation("Starting POS-BIZ forced sync.");
        return _httpContext.RunEndpoint(new SyncWithBizEndpoint());
    }
}
