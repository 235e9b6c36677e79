/*
 * Mutable data holder for one campaign entry with its wallet, program type and payment limit.
 */
using System;

namespace WaiterServer.Application.Integrations.Card5.Dto;

public sealed class CardApplicableMarketingCampaignInfo
{
    public Guid Id { get; set; }
    public Guid WalletId { get; set; }
    public Entities.ProgramType ProgramType { get; set; }
    /// <summary>
    /// Starts as an empty limit, so it is null only when assigned null.
    /// </summary>
    public Entities.PaymentLimit PaymentLimit { get; set; } = new();
}
