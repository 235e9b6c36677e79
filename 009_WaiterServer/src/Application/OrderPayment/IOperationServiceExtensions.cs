/*
 * Works out which payment types from the front API the waiter client may offer, and under which
 * domain kind. GetSupportedPaymentTypes first drops disabled, hidden and name-blocked types, then
 * maps each remaining type through independent checks. Card and cash checks use the type's kind
 * and external-processing flag. External types are matched against loyalty payment type ids in the
 * config, and against a list of SBP processor keys through IsSbpPaymentType. Because the checks
 * are not exclusive, one front type can yield several entries.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Payments;
using System.Collections.Generic;
using System.Linq;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using WaiterServer.Infrastructure.ConfigJson;
using FrontPaymentTypeKind = Brarovo.Front.Api.Data.Payments.PaymentTypeKind;
using PaymentTypeKind = Waiter.Shared.Domain.OrderPaymentAggregate.PaymentTypeKind;

namespace WaiterServer.Application.OrderPayment
{
	public static class IOperationServiceExtensions
	{
		public const string NotSupportedPaymentTypeNameStart = ".";

		/// <summary>
		/// Lowercase substrings: a type whose lowercased name contains any of them is dropped, so
		/// "Yandex Pay" becomes "yandex pay", matches "yandex" and is hidden.
		/// </summary>
		public static readonly IReadOnlyList<string> NotSupportedPaymentTypeNames = new List<string>
		{
			"яндекс",
			"yandex",
			"сайт",
			"delivery",
			"online",
			"онлайн",
			"courier",
			"курьер",
			"доставк"
		};

		/// <summary>
		/// Compared by exact, case-sensitive equality with the key returned by GetPaymentSystemKey.
		/// </summary>
		public static readonly IReadOnlyList<string> SbpPaymentProcessorKeys = new List<string>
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
			"KaspiSbp"
		};

		/// <summary>
		/// Runs as a deferred iterator, so the front API and settings are read each time the result
		/// is enumerated, not when the method is called.
		/// </summary>
		public static IEnumerable<PaymentType> GetSupportedPaymentTypes(this IOperationService operations, WaiterServerConfig settings)
		{
			var paymentTypes = operations.GetPaymentTypes()
				.Where(x => x.IsEnabled && !x.IsHidden && IsSupportedPaymentType(x));
			foreach (var paymentType in paymentTypes)
			{
				if (IsCardPaymentType(paymentType))
				{
					yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.BankCard);
				}

				if (IsCashPaymentType(paymentType))
				{
					yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.Cash);
				}

				// Loyalty entries are emitted only while that loyalty block is enabled; an id
				// equal to both bonus and deposit ids yields two entries.
				if (paymentType.Kind == FrontPaymentTypeKind.External)
				{
					if (settings.Loyalty.CardLoyalty.Enabled)
					{
						if (paymentType.Id == settings.Loyalty.CardLoyalty.BonusPaymentTypeId)
						{
							yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.Card5Bonus);
						}
						if (paymentType.Id == settings.Loyalty.CardLoyalty.DepositPaymentTypeId)
						{
							yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.Card5Deposit);
						}
					}

					if (settings.Loyalty.ExternalLoyalty.Enabled)
					{
						if (paymentType.Id == settings.Loyalty.ExternalLoyalty.BonusPaymentTypeId)
						{
							yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.ExternalLoyaltyBonus);
						}
						if (paymentType.Id == settings.Loyalty.ExternalLoyalty.DepositPaymentTypeId)
						{
							yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.ExternalLoyaltyDeposit);
						}
					}

					if (IsSbpPaymentType(operations, paymentType))
					{
						yield return new PaymentType(paymentType.Id, paymentType.Name, PaymentTypeKind.Sbp);
					}
				}
			}
		}

		public static bool IsSbpPaymentType(this IOperationService operations, IPaymentType paymentType)
		{
			// A type whose payment system key is not in SbpPaymentProcessorKeys, including a null
			// key, is not SBP.
			return SbpPaymentProcessorKeys.Contains(operations.GetPaymentSystemKey(paymentType));
		}

		private static bool IsCardPaymentType(IPaymentType type)
		{
			return type.Kind == FrontPaymentTypeKind.Card && type.CanBeExternalProcessed;
		}

		private static bool IsCashPaymentType(IPaymentType type)
		{
			return type?.Kind == FrontPaymentTypeKind.Cash && type.CanBeExternalProcessed;
		}

		private static bool IsSupportedPaymentType(IPaymentType paymentType)
		{
			// Excluded when the lowercased name contains a blocked substring or the raw name
			// starts with "."; for example ".Test" is excluded.
			return !NotSupportedPaymentTypeNames.Any(paymentType.Name.ToLowerInvariant().Contains) &&
				   !paymentType.Name.StartsWith(NotSupportedPaymentTypeNameStart);
		}
	}
}
