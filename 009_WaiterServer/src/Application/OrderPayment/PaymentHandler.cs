/*
 * Drives order payment for the waiter client over the front operation service. Payment items
 * chosen by the client are built by PaymentItemFactory. They are copied into the order's external
 * data and replace the order's payment items in one edit session. Only after that is the order
 * paid, either through preview features or the front PayOrder call. The same external data later
 * supplies per-type sums, the e-receipt contacts and the checkout view. SBP helpers require
 * exactly one SBP payment on the order before asking for a payment link.
 */
using Arbus.Network.Extensions.Network.Data.Serialization;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.OperationContexts;
using System;
using System.Collections.Generic;
using System.Linq;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Network.DTO;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Orders;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.ExternalOperations;
using FrontPaymentTypeKind = Brarovo.Front.Api.Data.Payments.PaymentTypeKind;

namespace WaiterServer.Application.OrderPayment
{
	public partial class PaymentHandler : IPaymentHandler
	{
		private readonly IOrderEditorFactory _orderEditorFactory;
		private readonly IPreviewFeatures _previewFeatures;
		/// <summary>
		/// External data key for the serialized payment item list, read back by
		/// GetOrderPaymentItemsFromExternalData.
		/// </summary>
		private const string _externalDataPaymentItemsKey = "iikowaiter5.paymentItems";
		/// <summary>
		/// External data key for the stored e-receipt phone and email.
		/// </summary>
		private const string _externalDataEReceiptKey = "iikowaiter.ereceipt";
		protected readonly WaiterServerConfig _settings;

		public PaymentHandler(
			IOperationService operations,
			WaiterServerConfig settings,
			IOrderEditorFactory orderEditorFactory,
			IPreviewFeatures previewFeatures)
		{
			_orderEditorFactory = orderEditorFactory;
			_previewFeatures = previewFeatures;
			_settings = settings;
			_operations = operations;
		}

		/// <summary>
		/// The order matters: checks and kitchen printing come first, then the items are replaced,
		/// so DoPayment sees the new payments.
		/// </summary>
		public void PayOrder(PluginOrder order, ICredentials credentials, OrderPaymentDataRequestDto payment)
		{
			BeforeDoPayment(order, credentials);

			var paymentItemModels = GetPaymentItemsForOrder(payment);
			ReplacePaymentItems(order, _operations, credentials, paymentItemModels);

			DoPayment(order, credentials, payment);
		}

		private void BeforeDoPayment(PluginOrder order, ICredentials credentials)
		{
			// Payment is refused while a fiscal cheque is still required for this order.
			if (_previewFeatures.FiscalChequeRequired(order.Id))
			{
				throw new InvalidOperationException("Attempt to pay order before printing fiscal cheque");
			}

			_previewFeatures.TrySkipScanningMarkingCodes(order.Id);

			var orderEditor = _orderEditorFactory.Create(order, credentials);

			orderEditor.PrintNotPrintedItems();
			orderEditor.StopAllStartedServices();
		}

		/// <summary>
		/// Virtual so subclasses can change how the client's payments become payment items.
		/// </summary>
		protected virtual IReadOnlyList<PaymentItem> GetPaymentItemsForOrder(OrderPaymentDataRequestDto payment)
		{
			return payment.AddedPayments
				.Select(x => PaymentItemFactory.Create(x, _operations, _settings))
				.ToList();
		}

		protected virtual void DoPayment(PluginOrder order, ICredentials credentials, OrderPaymentDataRequestDto payment)
		{
			// Checks the payments already on the front order, which ReplacePaymentItems has just
			// written, and rejects cash when the config disables it.
			if (order.FrontOrder.Payments.Any(x => x.Type.Kind == FrontPaymentTypeKind.Cash) && !_settings.Payment.CashPaymentTypesEnabled)
			{
				throw new InvalidOperationException("Cash payment is forbidden");
			}

			// When preview features report that they handled the payment, the front PayOrder call
			// is skipped.
			if (_previewFeatures.TryPayOrder(order.Id, _operations.GetUser(credentials).Id, payment.EReceiptDestinations))
			{
				return;
			}

			_operations.PayOrder(credentials, order.FrontOrder, CreateChequeAdditionalInfo(payment.EReceiptDestinations));
		}

		public void ReplacePaymentItems(
			PluginOrder order,
			IOperationService operations,
			ICredentials credentials,
			IReadOnlyList<PaymentItem> paymentItems)
		{
			// The external data copy, removal of all old items and addition of the new ones are
			// all queued in one session and take effect at Submit.
			operations.CreateOrderEditSession(order, credentials)
				.SaveOrderExternalData(_externalDataPaymentItemsKey, paymentItems)
				.DeletePaymentItems()
				.AddPaymentItems(paymentItems)
				.Submit();
		}

		/// <summary>
		/// Stores the chosen payments and the e-receipt contacts without paying, so the checkout
		/// can be restored later.
		/// </summary>
		public void SaveOrderPayment(PluginOrder pluginOrder, ICredentials credentials, OrderPaymentDataRequestDto payment)
		{
			var paymentItemModels = payment
				.AddedPayments
				.Select(x => PaymentItemFactory.Create(x, _operations, _settings))
				.ToList();
			ReplacePaymentItems(pluginOrder, _operations, credentials, paymentItemModels);
			SaveEReceipt(pluginOrder, payment.EReceiptDestinations);
		}

		public void PrepareNavigatingToPaymentScreenContext(
			IOrder order,
			INavigatingToPaymentScreenOperationContext context)
		{
			var eReceipt = GetEReceipt(order);
			// Gets null when no phone or email is stored.
			context.ChequeAdditionalInfo = CreateEReceiptChequeAdditionalInfo(eReceipt);
		}

		/// <summary>
		/// The first constructor argument is true when there is no phone and no email, and false
		/// otherwise.
		/// </summary>
		public static ChequeAdditionalInfo CreateChequeAdditionalInfo(EReceipt eReceipt)
		{
			var shouldPrintEReceipt = HasDataForEReceipt(eReceipt);
			var phone = FormatPhoneNumberForEReceipt(eReceipt?.PhoneNumber);
			return new ChequeAdditionalInfo(
				!shouldPrintEReceipt,
				phone,
				eReceipt?.EmailAddress,
				null);
		}

		internal static ChequeAdditionalInfo CreateEReceiptChequeAdditionalInfo(EReceipt eReceipt)
		{
			if (!HasDataForEReceipt(eReceipt))
			{
				return null;
			}

			return new ChequeAdditionalInfo(
				false,
				FormatPhoneNumberForEReceipt(eReceipt?.PhoneNumber),
				eReceipt?.EmailAddress,
				null);
		}

		private static bool HasDataForEReceipt(EReceipt eReceipt)
		{
			// Null receipt gives false; either contact alone gives true.
			return eReceipt?.PhoneNumber != null || eReceipt?.EmailAddress != null;
		}

		private static string FormatPhoneNumberForEReceipt(string phone)
		{
			// Removes spaces and hyphens only, so "12 34-56" becomes "123456"; null stays null.
			return phone?.Replace(" ", string.Empty).Replace("-", string.Empty);
		}

		public IReadOnlyList<PaymentTypeV0> GetAvailablePaymentTypes(IOrder order)
		{
			var paymentTypes = _operations.GetSupportedPaymentTypes(_settings);
			var paymentItems = GetOrderPaymentItemsFromExternalData(order);

			// Each type's Sum comes from the first saved item with the same type id, or zero; a
			// type yielded twice gets the same sum.
			return paymentTypes.Select(x =>
										   new PaymentTypeV0(x.Id, x.Name, x.Kind)
										   {
											   Sum = paymentItems.FirstOrDefault(i => i.PaymentType.Id == x.Id)?.Sum
													 ?? decimal.Zero
										   }).ToList();
		}

		public OrderCheckout GetOrderCheckout(PluginOrder order)
		{
			// Refreshes the order first so the sums and prepayment below are current.
			order.ForceUpdate(null);

			return new OrderCheckout(
				GetAvailablePaymentTypes(order.FrontOrder).ToList(),
				order.GetPrepayment(),
				order.Order.DiscountsSum,
				order.FrontOrder.FullSum,
				order.FrontOrder.ResultSum,
				GetEReceipt(order.FrontOrder));
		}

		public List<PaymentItem> GetOrderPaymentItemsFromExternalData(IOrder order)
		{
			// Missing external data gives an empty list rather than null.
			return _operations.GetOrderExternalData<List<PaymentItem>>(order, _externalDataPaymentItemsKey) ??
				   new List<PaymentItem>();
		}

		private void SaveEReceipt(PluginOrder order, EReceipt eReceiptDto)
		{
			_operations.SaveOrderExternalData(order, _externalDataEReceiptKey, eReceiptDto);
		}

		private EReceipt GetEReceipt(IOrder order)
		{
			return _operations.GetOrderExternalData<EReceipt>(order, _externalDataEReceiptKey);
		}

		public string GetSbpPaymentUri(IOrder order)
		{
			var paymentSbpItems = order.Payments.Where(x => _operations.IsSbpPaymentType(x.Type)).ToList();
			// Exactly one SBP payment must exist, otherwise a dedicated exception is thrown.
			if (paymentSbpItems.Count == 0)
			{
				throw new NoSbpPaymentItemsException(order.Id);
			}

			if (paymentSbpItems.Count > 1)
			{
				throw new MoreThanOneSbpPaymentItemException(order.Id);
			}

			var uriString = new GetSbpPaymentUrlOperation().Execute(order.Id, _operations) ?? string.Empty;
			// A null result becomes an empty string; an absolute URI is returned in Uri.ToString
			// form, any other string unchanged.
			return Uri.TryCreate(uriString, UriKind.Absolute, out var uri) ? uri.ToString() : uriString;
		}

		public string GetSbpPaymentLogo()
		{
			// A null logo result is returned as an empty string.
			return new GetSbpLogoOperation().Execute(string.Empty, _operations) ?? string.Empty;
		}
	}
}
