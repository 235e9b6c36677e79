/*
 * Describes a POST call to "v1/getPayments" that sends an order id and an optional campaign id
 * list, wrapped inside CardRequestDto and serialized as JSON with a four-second timeout. The
 * response carries campaign entries, which callers read through two filters that split them into
 * bonus and deposit (money) programs. Entries of any other program type, or incomplete ones,
 * appear in neither list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Arbus.Network;
using Microsoft.Extensions.Logging;
using WaiterServer.Application.Integrations.Card5.Dto;

namespace WaiterServer.Application.Integrations.Card5.Endpoints.GetPayments;

public sealed class GetPaymentsEndpoint : ApiEndpoint<GetPaymentsEndpoint.ResponseDto>
{
    private Guid orderId;
    private List<Guid>? paymentMarketingCampaigns;

    public GetPaymentsEndpoint(Guid orderId, List<Guid>? paymentMarketingCampaigns) : base(HttpMethod.Post, "v1/getPayments")
    {
        this.orderId = orderId;
        this.paymentMarketingCampaigns = paymentMarketingCampaigns;
    }

    public override TimeSpan Timeout => TimeSpan.FromSeconds(4);

    public override HttpContent CreateContent()
    {
        // The order id and campaign list are nested one level down inside CardRequestDto rather
        // than sent as the top-level body.
        return ToJson(new CardRequestDto(new RequestDto(orderId, paymentMarketingCampaigns)));
    }

    private record RequestDto(Guid OrderId, List<Guid>? PaymentMarketingCampaigns = null);


    public class ResponseDto
    {
        /// <summary>
        /// Defaults to an empty array so the filters below yield nothing instead of failing when
        /// the value is never assigned.
        /// </summary>
        public CardApplicableMarketingCampaignInfo[] ApplicableMarketingCampaignInfos { get; set; } =
            Array.Empty<CardApplicableMarketingCampaignInfo>();

        /// <summary>
        /// Lazily filtered, so each enumeration re-runs the check against the current array.
        /// </summary>
        public IEnumerable<CardApplicableMarketingCampaignInfo> BonusPrograms()
        {
            return ApplicableMarketingCampaignInfos.Where(BonusProgramType);
        }

        public IEnumerable<CardApplicableMarketingCampaignInfo> DepositPrograms()
        {
            return ApplicableMarketingCampaignInfos.Where(DepositProgramType);
        }

        /// <summary>
        /// Keeps an entry only if it is non-null, of Bonus type, has a limit and a non-empty Id; an
        /// entry with Guid.Empty as Id is dropped even if otherwise valid.
        /// </summary>
        private static bool BonusProgramType(CardApplicableMarketingCampaignInfo? program)
        {
            return program != null &&
                   program.ProgramType == WaiterServer.Application.Integrations.Card5.Entities.ProgramType.Bonus &&
                   program.PaymentLimit != null &&
                   program.Id != Guid.Empty;
        }

        /// <summary>
        /// Same checks as the bonus filter, but for the Money type.
        /// </summary>
        private static bool DepositProgramType(CardApplicableMarketingCampaignInfo? program)
        {
            return program != null &&
                   program.ProgramType == WaiterServer.Application.Integrations.Card5.Entities.ProgramType.Money &&
                   program.PaymentLimit != null &&
                   program.Id != Guid.Empty;
        }
    }
}
