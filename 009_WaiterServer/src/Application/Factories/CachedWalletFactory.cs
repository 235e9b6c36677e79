/*
 * Turns one campaign entry from the card service into a cached wallet record.
 */
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Application.Integrations.Card5.Dto;

namespace WaiterServer.Application.Factories
{
    public static class CachedWalletFactory
    {
        public static CachedWallet Create(CardApplicableMarketingCampaignInfo dto)
        {
            // Only the wallet id, limit and type are copied, not the campaign Id; a null
            // PaymentLimit gives a MaxPayment of zero.
            return new CachedWallet
            {
                WalletId = dto.WalletId,
                MaxPayment = dto.PaymentLimit?.MaxSum ?? decimal.Zero,
                ProgramType = dto.ProgramType
            };
        }
    }
}
