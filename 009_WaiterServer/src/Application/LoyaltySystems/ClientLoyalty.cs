/*
 * Pairs a loyalty result for the waiter with an optional client photo; the message-only
 * constructor leaves the photo null.
 */
using Waiter.Shared.Network.DTO;

namespace WaiterServer.Application.LoyaltySystems
{
    public record ClientLoyalty(
        WaiterLoyaltyResult LoyaltyResult,
        byte[]? ClientPhoto)
    {
        public ClientLoyalty(string waiterMessage) : this(new WaiterLoyaltyResult(waiterMessage), ClientPhoto: null) { }
    }
}
