/*
 * Registers the payment handler as transient and picks its implementation from config on each
 * resolve. Because CurrentValue is read inside the factory, a changed
 * MoneyToBeAccountedForByWaiterEnabled flag affects handlers created afterwards. The flag chooses
 * between PayOutOnUserPaymentHandler and PaymentHandler, and both get the same four dependencies.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using System;
using WaiterServer.Application.Orders;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.OrderPayment
{
	public static class IServiceCollectionExtensions
	{
		public static IServiceCollection AddPaymentHandler(this IServiceCollection serviceCollection)
		{
			return serviceCollection.AddTransient<IPaymentHandler>(CreatePaymentHandler);
		}

		public static IPaymentHandler CreatePaymentHandler(IServiceProvider services)
		{
			var settings = services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>().CurrentValue;
			var operations = services.GetRequiredService<IOperationService>();
			var orderEditorFactory = services.GetRequiredService<IOrderEditorFactory>();
			var previewFeatures = services.GetRequiredService<IPreviewFeatures>();

			return settings.Payment.MoneyToBeAccountedForByWaiterEnabled
				? (IPaymentHandler)new PayOutOnUserPaymentHandler(operations, settings, orderEditorFactory, previewFeatures)
				: new PaymentHandler(operations, settings, orderEditorFactory, previewFeatures);
		}
	}
}
