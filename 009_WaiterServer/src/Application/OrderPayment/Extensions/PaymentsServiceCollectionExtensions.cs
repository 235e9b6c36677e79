/*
 * Registers the payment handler so that each resolution picks its implementation from the current
 * configuration. When waiter-accounted money is enabled, PayOutOnUserPaymentHandler is used;
 * otherwise PaymentHandler is.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.OrderPayment.Handlers;
using WaiterServer.Application.Orders;
using WaiterServer.Application.PreviewFeatures;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.OrderPayment.Extensions
{
  public static class PaymentsServiceCollectionExtensions
  {
    public static IServiceCollection AddPaymentHandler(this IServiceCollection serviceCollection)
    {
      // Transient registration with a factory means every resolution reads CurrentValue again, so
      // a configuration change affects the next handler created.
      return serviceCollection.AddTransient<IPaymentHandler>(CreatePaymentHandler);
    }
    
    public static IPaymentHandler CreatePaymentHandler(IServiceProvider services)
    {
      // GetRequiredService throws if a dependency is not registered, so a missing service fails
      // when the handler is created.
      var config = services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>().CurrentValue;
      var operations = services.GetRequiredService<Brarovo.Front.Api.IOperationService>();
      var orderEditorFactory = services.GetRequiredService<IOrderEditorFactory>();

      var previewFeatures = services.GetRequiredService<IPreviewFeatures>();

      var loyaltySystem = services.GetRequiredService<ILoyaltySystem>();
      
      if (config.Payment.MoneyToBeAccountedForByWaiterEnabled)
      {
        return new PayOutOnUserPaymentHandler(operations, config, orderEditorFactory, previewFeatures, loyaltySystem);
      }
      return new PaymentHandler(operations, config, orderEditorFactory, previewFeatures, loyaltySystem);
    }
  }
}
