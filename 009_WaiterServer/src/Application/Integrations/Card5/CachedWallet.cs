/*
 * Plain data holder pairing a wallet id with its maximum payment amount and program type.
 */
using System;
using WaiterServer.Application.Integrations.Card5.Entities;

namespace WaiterServer.Application.Integrations.Card5
{
    public class CachedWallet
    {
        public Guid WalletId { get; set; }
        public decimal MaxPayment { get; set; }
        public ProgramType ProgramType { get; set; }
    }
}
