/*
 * Per-order state: the bound User and amount, flags tracking the payment and operation steps, and
 * the card lookup reply. ToString reads User.UserId, so User must be set before it is called.
 */
using Brarovo.Front.Api.Fenvera.Core.Models;

namespace Brarovo.Front.Api.Fenvera.Core.Store
{
    public class OrderBinding
    {
        public User User { get; set; }
        public decimal Sum { get; set; }
        public bool IsChange { get; set; }

        public bool PaymentAdded { get; set; }
        public bool IsOperationSend { get; set; }

        public bool IsSubmitted { get; set; }

        public CardResponse CardResponse { get; set; }

        public override string ToString()
        {
            return $"Binding object, user id {User.UserId}, operation id {User.OperationId}, Sum {Sum}, IsCanged {IsChange}, IsPaymentAdded {PaymentAdded}";
        }
    }
}
