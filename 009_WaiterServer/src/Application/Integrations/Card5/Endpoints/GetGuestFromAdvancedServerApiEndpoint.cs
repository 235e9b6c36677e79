/*
 * Sends a GET to an absolute address supplied by the caller and reads the reply as
 * CardAdvancedResult, authorizing with a token kept for the endpoint's lifetime; the timeout is
 * five seconds.
 */
using System;
using System.Net.Http.Headers;
using Arbus.Network;
using WaiterServer.Application.Integrations.Card5.Responses;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Поиск клиента на Advanced сервере (по токену)
/// </summary>
public class GetGuestFromAdvancedServerApiEndpoint : ApiEndpoint<CardAdvancedResult>
{
    private string token;

    public GetGuestFromAdvancedServerApiEndpoint(Uri address, string token) : base(System.Net.Http.HttpMethod.Get, address.ToString()) => this.token = token;

    public override TimeSpan Timeout => TimeSpan.FromSeconds(5);
    /// <inheritdoc/>
    protected override void AddRequestHeaders(HttpRequestHeaders headers)
    {
        // The token is sent as-is, with no scheme prefix, and TryAddWithoutValidation skips header
        // format checks so a bare token is accepted.
        headers.TryAddWithoutValidation("Authorization", token);
    }
}
