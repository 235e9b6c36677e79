/*
 * Posts an AuthData search request to org/finduser and expects an AuthorizeResult, which
 * Card5Client can turn into a guest; the call allows two seconds.
 */
using System;
using System.Net.Http;
using Arbus.Network;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.Integrations.Card5.Responses;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Поиск зарегистрированных клиентов (API: org/finduser)
/// </summary>
public sealed class FindGuestEndpoint : ApiEndpoint<AuthorizeResult>
{
    private AuthData request;

    public FindGuestEndpoint(AuthData request) : base(HttpMethod.Post, "org/finduser") => this.request = request;

    public override TimeSpan Timeout => TimeSpan.FromSeconds(2);
    
    /// <summary>
    /// The AuthData is wrapped in an anonymous object, so in the body it sits under a property
    /// named request.
    /// </summary>
    public override HttpContent CreateContent() => this.ToJson(new
    {
        request
    });
}
