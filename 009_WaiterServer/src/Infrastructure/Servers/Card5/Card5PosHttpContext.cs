/*
 * Sends requests to the POS loyalty server API and attaches an access token that it obtains and
 * caches itself. Each request first makes sure the token is valid, refreshing it under a one-slot
 * semaphore so that concurrent callers cause a single refresh. The endpoint then runs under a
 * policy that refreshes the token and retries after a 401. Token requests go straight through the
 * base class, skipping this token logic, and AddHeaders adds the token header only while the
 * cached token is valid.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Arbus.JetBrains.Annotations;
using Arbus.Network;
using Arbus.Network.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using WaiterServer.Application.Integrations.Card5.Dto;
using WaiterServer.Application.Integrations.Card5.Endpoints;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.Logging;

namespace WaiterServer.Infrastructure.Servers.Card5
{
    /// <summary>
    /// Контекст для доступа к API сервера Card5 POS Edition.
    /// </summary>
    [Singleton(typeof(ICard5PosHttpContext))]
    public class Card5PosHttpContext : HttpClientContext, ICard5PosHttpContext
    {
        private readonly IOptionsMonitor<CardLoyaltySystem> _cardConfiguration;
        private readonly SemaphoreSlim _updatingToken = new(1, 1);
        private readonly ILogger<Card5PosHttpContext> _logger;

        /// <summary>
        /// The default struct has a minimum expiry time and a null value, so it counts as invalid
        /// and the first request fetches a token.
        /// </summary>
        private AccessToken _token = default;

        public Card5PosHttpContext(
            [NotNull] INativeHttpClient nativeHttpClient,
            [NotNull] IOptionsMonitor<CardLoyaltySystem> cardConfiguration
        ) : base(nativeHttpClient)
        {
            _cardConfiguration = cardConfiguration;
            _logger = LogHost.GetLogger<Card5PosHttpContext>();
        }

        /// <inheritdoc />
        public override async Task<HttpResponseMessage> RunEndpointInternal(ApiEndpoint endpoint)
        {
            await UpdateTokenIfItInvalid().ConfigureAwait(false);

            try
            {
                _logger.LogInformation("Sending request to POS ({PosUrl})", GetBaseUri());
                // RetryAsync without a count retries once: a 401 triggers UpdateToken and one more
                // attempt, and a second 401 propagates to the caller.
                return await Policy
                    .Handle<NetworkException>(x => x.StatusCode == HttpStatusCode.Unauthorized)
                    .RetryAsync((e, retry) => UpdateToken())
                    .ExecuteAsync(() => base.RunEndpointInternal(endpoint))
                    .ConfigureAwait(false);
            }
            catch (NetworkException e) when (e.StatusCode == HttpStatusCode.BadRequest)
            {
                _logger.LogError(e, "Failed to send request to POS ({PosUrl})", GetBaseUri());
                // The exception message is expected to hold the JSON error body. Its ErrorMessage
                // replaces the raw text, and if the body deserializes to null the original
                // exception is rethrown.
                var response = JsonSerializer.Deserialize<BadRequestResponseDto>(e.Message, GlobalJsonSerializerOptions.Options);
                if (response is not null)
                    throw  new NetworkException(HttpStatusCode.BadRequest, response.ErrorMessage);

                throw;
            }
        }

        /// <summary>
        /// Проверить токена на валидность и запросить новый при необходимости
        /// </summary>
        private async Task UpdateTokenIfItInvalid()
        {
            // Fast path: the semaphore is skipped while the cached token is still valid.
            if (_token.IsValid)
                return;

            _logger.LogInformation("Access token is not valid. Try get a new one");
            using var @_ = await SemaphoreScope.Enter(_updatingToken).ConfigureAwait(false);
            // The token is checked again after entering, because a caller that held the semaphore
            // may have refreshed it in the meantime.
            if (!_token.IsValid)
                await UpdateToken().ConfigureAwait(false);
        }

        private async Task UpdateToken()
        {
            _logger.LogInformation("Updating token.");
            var endpoint = new AccessTokenEndpoint(_cardConfiguration.CurrentValue.UserName, _cardConfiguration.CurrentValue.UserSecret);
            // Calls the base implementation so that the token request does not re-enter this
            // class's token check and retry.
            using var response = await base.RunEndpointInternal(endpoint).ConfigureAwait(false);
            var token = await endpoint.GetResponse(response).ConfigureAwait(false);
            // The body is a JSON string literal, so the surrounding quotes are stripped; for
            // example, "abc" with its quotes becomes abc.
            _token = new AccessToken(token.Trim('\"'));
            _logger.LogInformation("Token updated.");
        }

        /// <inheritdoc />
        public override Uri GetBaseUri()
        {
            // ReSharper disable once StringLiteralTypo
            return new Uri($@"{_cardConfiguration.CurrentValue.Url}/api/");
        }

        /// <inheritdoc />
        protected override void AddHeaders(HttpRequestHeaders headers)
        {
            if (_token.IsValid)
                headers.Add("AccessToken", _token.Value);
        }

        private readonly struct AccessToken
        {
            private readonly DateTime _expireTime;
            private readonly string _value;

            internal string Value
            {
                get
                {
                    if (!IsValid)
                        throw new InvalidOperationException("An attempt to get invalid token.");

                    return _value;
                }
            }

            internal bool IsValid => _expireTime > DateTime.UtcNow && !string.IsNullOrWhiteSpace(_value);

            internal AccessToken(string token)
            {
                // The lifetime is a fixed 14 minutes, counted from when the token was received
                // locally.
                _expireTime = DateTime.UtcNow.AddMinutes(14);
                _value = token;
            }
        }

        private class SemaphoreScope : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;

            private SemaphoreScope(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }

            public static async Task<SemaphoreScope> Enter(SemaphoreSlim semaphore)
            {
                var scope = new SemaphoreScope(semaphore);
                // The scope is returned only after the wait completes, and disposing it through
                // using releases the semaphore even if the refresh throws.
                await semaphore.WaitAsync().ConfigureAwait(false);
                return scope;
            }

            public void Dispose()
            {
                _semaphore.Release();
            }
        }
    }
}
