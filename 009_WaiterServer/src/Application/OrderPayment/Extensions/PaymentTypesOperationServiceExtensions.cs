/*
 * Builds the payment types offered to the waiter app from the front's payment types, followed by
 * the loyalty system's own types. A front type passes only if it is enabled, not hidden, and its
 * name neither contains a blocked word nor starts with the dot prefix. A passing type is mapped to
 * bank card, cash or SBP, and any other kind is dropped. SBP is recognised by the payment system
 * key together with an External kind.
 */
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Payments;
using WaiterServer.Application.LoyaltySystems;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using ApiPaymentTypeKind = Brarovo.Front.Api.Data.Payments.PaymentTypeKind;
using PaymentTypeKind = Waiter.Shared.Domain.OrderPaymentAggregate.PaymentTypeKind;

namespace WaiterServer.Application.OrderPayment.Extensions
{
    public static class PaymentTypesOperationServiceExtensions
    {
        public const string NotSupportedPaymentTypeNameStart = ".";

        /// <summary>
        /// Matched as substrings of the lowercased name, so entries must stay lowercase. For
        /// example, "Yandex Pay" becomes "yandex pay" and is rejected.
        /// </summary>
        public static readonly IReadOnlyList<string> NotSupportedPaymentTypeNames = new[]
        {
            "яндекс",
            "yandex",
            "сайт",
            "delivery",
            "online",
            "онлайн",
            "courier",
            "курьер",
            "доставк",
        };

        /// <summary>
        /// Cash and card types are offered only when the front allows them to be processed
        /// externally.
        /// </summary>
        private static bool IsCashPayment(IPaymentType type) =>
            type != null && type.Kind == ApiPaymentTypeKind.Cash && type.CanBeExternalProcessed;
        
        private static bool IsCardPayment(IPaymentType type) =>
            type != null && type.Kind == ApiPaymentTypeKind.Card && type.CanBeExternalProcessed;
        
        public static IEnumerable<PaymentType> GetSupportedPaymentTypes(this IOperationService operations,
            ILoyaltySystem loyaltySystem)
        {
            foreach (var type in operations.GetPaymentTypes()
                         .Where(x => x != null && x.IsEnabled && !x.IsHidden && IsPaymentTypeSupported(x)))
            {
                // Card is checked before cash and SBP, and a type matching none of the three is
                // skipped.
                if (IsCardPayment(type))
                    yield return new PaymentType(type.Id, type.Name, PaymentTypeKind.BankCard);
                else if (IsCashPayment(type))
                    yield return new PaymentType(type.Id, type.Name, PaymentTypeKind.Cash);
                else if (operations.IsSbpPaymentType(type))
                    yield return new PaymentType(type.Id, type.Name, PaymentTypeKind.Sbp);
            }

            // Loyalty system types are appended without the name or visibility filters.
            foreach (var paymentType in loyaltySystem.GetPaymentTypes())
                yield return paymentType;
        }
        
        public static readonly IReadOnlyList<string> SbpPaymentProcessorKeys = new[]
        {
            "Sberbank QR V3",
            "SBP",
            "TinkoffSbp",
            "RaiffeisenSbp",
            "OpenBank",
            "Joys",
            "Gazprombank",
            "AlfabankSbp",
            "StaticSber",
            "KaspiSbp",
        };

        public static bool IsSbpPaymentType(this IOperationService operations, IPaymentType paymentType)
        {
            // The key must equal a list entry exactly, and the kind must also be External.
            return SbpPaymentProcessorKeys.Contains(operations.GetPaymentSystemKey(paymentType)) &&
                   paymentType.Kind == ApiPaymentTypeKind.External;
        }

        private static bool IsPaymentTypeSupported(IPaymentType paymentType)
        {
            // A name such as ".Test" is rejected by the prefix check even though it contains no
            // blocked word.
            return !NotSupportedPaymentTypeNames.Any(paymentType.Name.ToLowerInvariant().Contains)
                   && !paymentType.Name.StartsWith(NotSupportedPaymentTypeNameStart);
        }
    }
}
