// Stands in for the front's plug-in API: the front's notifications, as observables.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public partial interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; }
        IObservable<EntityChangedEventArgs<IUser>> UserChanged { get; }
        /// <summary>Users whose session was opened or closed.</summary>
        IObservable<IReadOnlyList<IUser>> UserSessionChanged { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
        IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }
        /// <summary>Asks subscribers for additions to the bill (pre-cheque) of an order.</summary>
        ChequeNotification<BillCheque> BillChequePrinting { get; }
        /// <summary>Asks subscribers for additions to the cash (fiscal) cheque of an order.</summary>
        ChequeNotification<CashCheque> CashChequePrinting { get; }
    }

    /// <summary>An observable the host fires; each subscriber gets each value.</summary>
    public sealed class Notification<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers) _observers.Add(observer);
            return new Unsubscriber(() => { lock (_observers) _observers.Remove(observer); });
        }

        public IDisposable Subscribe(Action<T> onNext) => Subscribe(new ActionObserver(onNext));

        /// <summary>Hands the value to every subscriber; a subscriber's exception is logged, not passed on.</summary>
        public void Fire(T value)
        {
            IObserver<T>[] observers;
            lock (_observers) observers = _observers.ToArray();
            foreach (var observer in observers)
            {
                try { observer.OnNext(value); }
                catch (Exception e) { PluginContext.Log?.Error($"Notification {typeof(T).Name} handler failed", e); }
            }
        }

        private sealed class ActionObserver : IObserver<T>
        {
            private readonly Action<T> _onNext;
            public ActionObserver(Action<T> onNext) => _onNext = onNext;
            public void OnNext(T value) => _onNext(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }

    /// <summary>A request the host fires for an order id; each subscriber answers with its addition to a cheque.</summary>
    public sealed class ChequeNotification<TCheque> where TCheque : class
    {
        private readonly List<Func<Guid, TCheque>> _handlers = new List<Func<Guid, TCheque>>();

        public IDisposable Subscribe(Func<Guid, TCheque> handler)
        {
            lock (_handlers) _handlers.Add(handler);
            return new Unsubscriber(() => { lock (_handlers) _handlers.Remove(handler); });
        }

        /// <summary>Collects the non-null answers; a failing handler is logged and skipped.</summary>
        public IReadOnlyList<TCheque> Fire(Guid orderId)
        {
            Func<Guid, TCheque>[] handlers;
            lock (_handlers) handlers = _handlers.ToArray();
            var result = new List<TCheque>();
            foreach (var handler in handlers)
            {
                try
                {
                    var cheque = handler(orderId);
                    if (cheque != null) result.Add(cheque);
                }
                catch (Exception e) { PluginContext.Log?.Error($"{typeof(TCheque).Name} handler failed", e); }
            }
            return result;
        }
    }

    internal sealed class Unsubscriber : IDisposable
    {
        private Action _dispose;
        public Unsubscriber(Action dispose) => _dispose = dispose;
        public void Dispose() { _dispose?.Invoke(); _dispose = null; }
    }
}
