/*
 * Loyalty reply that adds gift SKUs, client wallets and suggestions, each empty by default so
 * omitted fields stay empty rather than null.
 */
using System.Collections.Generic;
using Waiter.Shared.Domain;

namespace WaiterServer.Infrastructure.Servers.ExternalLoyalty.Responses;

public class LoyaltyResponse : DefaultResponse
{
    public List<string> ProductSKUs { get; set; } = [];
    public IReadOnlyList<ClientWallet> UserWallets { get; set; } = [];
    public IReadOnlyList<string> Suggestions { get; set; } = [];
}
