/*
 * Adds a button to the order edit screen that binds a loyalty user to the order or clears that
 * binding. If a bound user exists, a user info window is shown first. Close leaves everything as
 * it is, and Clear removes the binding and the fake guest. Otherwise, or after any other window
 * result, the find-user service is asked for a user. A found user is bound with the order's
 * current full sum, and a fake guest is added.
 */
using System;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Core.WPF;
using Brarovo.Front.Api.Fenvera.Services;

namespace Brarovo.Front.Api.Fenvera.Handlers
{
    internal sealed class EditOrderScreenButtonsInitializer : IDisposable
    {
        private readonly IOrderBindingService _bindingService;
        private readonly RestApi _client;
        private readonly FindUserService _findUserService;
        private readonly FakeGuestService _fakeGuestService;
        private readonly CompositeDisposable _subscriptions;

        public EditOrderScreenButtonsInitializer(IOrderBindingService bindingService, 
            RestApi client, FindUserService findUserService, FakeGuestService fakeGuestService,
            string paymentName)
        {
            _bindingService = bindingService;
            _client = client;
            _findUserService = findUserService;
            _fakeGuestService = fakeGuestService;
            // The button registration goes into a CompositeDisposable, so Dispose removes the
            // button.
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToOrderEditScreen(paymentName, EditOrderButtonCallback)
            };
        }
        
        private void EditOrderButtonCallback((
            Data.Orders.IOrder order,
            IOperationService operationService,
            UI.IViewManager viewManager) obj
        ) {
            var verificator = new CodeVerificator(_client);
            var binding = _bindingService.GetBinding(obj.order.Id);
            Core.Models.User user = null;
            // The user is looked up only when a binding exists, so an order with no binding goes
            // straight to the search.
            if (binding != null)
            {
                user = _bindingService.GetUser(obj.order.Id);
            }

            if (user != null)
            {
                // Any result other than Close or Clear falls through to the new search, replacing
                // the current user.
                var result = UserInfoWindow.Show(user);
                if (result == UserInfoResult.Close)
                {
                    return;
                }

                if (result == UserInfoResult.Clear)
                {
                    _bindingService.Remove(obj.order.Id);
                    _fakeGuestService.TryRemoveFakeGuest(obj.operationService, obj.order);
                    return;
                }
            }
            // A null result, for example a search the cashier cancelled or that found nothing,
            // leaves the order unchanged.
            user = _findUserService.TryFindUser(obj.order);
            if (user is null)
            {
                return;
            }

            PluginContext.Log.Info($"[Plugin:EditOrderButtonCallback] AddBinding order {obj.order.Id}, sum {obj.order.FullSum}");
            // The binding stores the full sum at bind time, and later handlers compare it with the
            // order's current FullSum to detect changes.
            _bindingService.AddBinding(obj.order.Id, user, obj.order.FullSum);
            _fakeGuestService.TryAddFakeGuest(obj.operationService, obj.order);
        }
        
        public void Dispose()
        {
            try
            {
                _subscriptions.Dispose();
            }
            catch
            {
                // ignored
            }
        }
    }
}
