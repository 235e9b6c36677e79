using System.Collections.Generic;
using System.Text.Json.Serialization;
using Waiter.Shared.Domain;

namespace WaiterServer.Application.Integrations.Card5.Responses;

/// <summary>
/// Ответ данных по кошелькам
/// </summary>
public record GetUserWalletsResponse(List<ClientWallet> UserWallets);
