/*
 * Waiter-mode fiscal cheque service: it keeps the base hook, so a required cheque is printed under
 * the requesting user, and only supplies its own logger.
 */
namespace WaiterServer.Application.FiscalCheque
{
    using Microsoft.Extensions.Logging;
    using PreviewFeatures;
    using WaiterServer.Infrastructure.Logging;

    public class WaiterFiscalChequeService : FiscalChequeService
    {
        public WaiterFiscalChequeService(IPreviewFeatures previewFeatures) : base(previewFeatures)
        {
        }

        protected override ILogger Logger => LogHost.GetLogger<WaiterFiscalChequeService>();
    }
}
