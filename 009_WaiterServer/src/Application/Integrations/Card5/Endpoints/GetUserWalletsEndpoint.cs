/*
 * Requests the active wallets of a guest identified by AuthData through POST v1/getUserWallets,
 * expecting GetUserWalletsResponse within two seconds.
 */
using System;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using Arbus.Network;
using WaiterServer.Application.Integrations.Card5.Entities;
using WaiterServer.Application.Integrations.Card5.Responses;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Получить список всех активных кошельков пользователя
/// </summary>
public sealed class GetUserWalletsEndpoint : ApiEndpoint<GetUserWalletsResponse>
{
    private AuthData request;

    public GetUserWalletsEndpoint(AuthData request) : base(HttpMethod.Post, "v1/getUserWallets") => this.request = request;

    public override TimeSpan Timeout => TimeSpan.FromSeconds(2);
        
    /// <summary>
    /// Unlike the guest search, the AuthData is nested twice: the Request of CardRequestDto holds
    /// an anonymous object whose request property holds the AuthData.
    /// </summary>
    public override HttpContent CreateContent() => this.ToJson(new CardRequestDto(new
    {
        request
    }));

}
