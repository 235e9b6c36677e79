/*
 * Wraps the front operation service with helpers for editing orders, stored order data, menus and
 * stock. Order edits go through EditOrder: it reads the session's queued actions by reflection,
 * raises the estimated guest count of a reserved order to cover the guests those actions add or
 * remove, and then submits. When the order revision has changed, it repoints the queued actions at
 * a freshly fetched order and submits once more. When the order is open elsewhere
 * (EntityAlreadyInUseException), the edit is replayed inside TryEditCurrentOrder with a
 * five-second limit. The other methods are thin conversions over service calls, configuration and
 * JSON.
 */
using System;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Produce;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.V9Preview7Model.UiModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Waiter.Shared.Domain.MenuAggregate;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.OutcomeTypeAgregate;
using Waiter.Shared.Domain.PaymentTypeAggregate;
using Waiter.Shared.Domain.TablePlanAggregate;
using Waiter.Shared.Enums;
using WaiterServer.Application.Factories;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using WaiterServer.Infrastructure.PluginButtons;
using WaiterServer.Shared.UIModels;
using Waiter.Shared.Domain.Food.OutOfStock;
using Arbus.Network;

namespace WaiterServer.Application.Extensions
{
    public static class IOperationServiceExtensions
    {
        /// <summary>
        /// Runs editAction on the given service first. Only if that throws
        /// EntityAlreadyInUseException is it run a second time, against the service passed to the
        /// current-order callback. A failure in that second attempt reaches the caller as
        /// EntityAlreadyInUseException.
        /// </summary>
        public static void EditOrder(this IOperationService operations, Guid orderId,
            Action<IOperationService> editAction)
        {
            try
            {
                editAction(operations);
            }
            catch (EntityAlreadyInUseException)
            {
                PluginContext.Log.Info($"Order {orderId} is in use. Trying to edit the order.");
                // The lambda returns null because this overload has no submitted entities to
                // report.
                EditOrderInUse(os =>
                {
                    editAction(os);
                    return null;
                });
            }
        }

        /// <summary>
        /// Returns null without submitting when the session holds no queued actions, so the
        /// guest-count step runs only for sessions that already contain edits.
        /// </summary>
        public static ISubmittedEntities EditOrder(this IOperationService operations, ICredentials credentials,
            IEditSession session,
            Guid orderId)
        {
            var actions = GetActions(session);

            if (actions == null || actions.Count <= 0)
                return null;

            try
            {
                return SubmitChangesEvenIfDifferentRevision(operations, credentials, session, orderId, actions);
            }
            catch (EntityAlreadyInUseException)
            {
                PluginContext.Log.Info($"Order {orderId} is in use. Trying to edit the order.");
                // The fallback submits the same session through the service given to the callback,
                // and the guest-count step is not repeated here.
                return EditOrderInUse(os => os.SubmitChanges(session, credentials));
            }
        }

        /// <summary>
        /// Submits with at most one retry: on EntityModifiedException the actions are repointed at
        /// the current order and submitted again, and a second failure propagates.
        /// </summary>
        private static ISubmittedEntities SubmitChangesEvenIfDifferentRevision(
            IOperationService operations,
            ICredentials credentials,
            IEditSession session,
            Guid orderId,
            IList<object> actions)
        {
            try
            {
                BalanceOrderAndReserveEstimatedGuestsCount(operations, session, orderId, actions);
                return operations.SubmitChanges(session, credentials);
            }
            catch (EntityModifiedException e)
            {
                PluginContext.Log.Info(e.Message + Environment.NewLine +
                                       $"Refresh order {orderId} and resubmit changes.");

                // The session is read again because the balancing step may have queued more
                // actions after the first read; the earlier list is used only when the reflection
                // read gives null.
                RefreshOrder(operations, orderId, GetActions(session) ?? actions);
                return operations.SubmitChanges(session, credentials);
            }
        }

        private static void BalanceOrderAndReserveEstimatedGuestsCount(IOperationService operations,
            IEditSession session,
            Guid orderId,
            IList<object> actions)
        {
            var order = operations.GetOrderById(orderId);
            var reserve = order.Reserve;
            // Orders without a reserve are submitted without any guest-count change.
            if (reserve is null) return; 

            var guestsCount = CalculateEstimatedGuestsCount(order, reserve, actions);
            SetOrderAndReserveEstimatedGuestsCount(order, reserve, session, guestsCount);
        }

        /// <summary>
        /// Example: an order with 3 guests whose actions add 2 guests and delete 1 has 4 physical
        /// guests; with a reserve of 6 the estimate is 6, and with a reserve of 2 it is 4.
        /// </summary>
        private static int CalculateEstimatedGuestsCount(IOrder order, IReserve reserve, IList<object> actions) =>
            Math.Max(
                CalculatePhysicalGuestsCount(order, actions),
                reserve.GuestsCount);

        /// <summary>
        /// Queued actions are recognised only by their runtime type name, so an action type with
        /// any other name does not change the count.
        /// </summary>
        private static int CalculatePhysicalGuestsCount(IOrder order, IList<object> actions) =>
            order.Guests.Count
            + actions.Count(x => x.GetType().Name == "AddOrderGuestWithId")
            - actions.Count(x => x.GetType().Name == "DeleteOrderGuest");

        private static void SetOrderAndReserveEstimatedGuestsCount(IOrder order,
            IReserve reserve,
            IEditSession session,
            int newEstimatedGuestsCount)
        {
            session.ChangeEstimatedOrderGuestsCount(newEstimatedGuestsCount, order);

            // The reserve is only ever raised. Because the estimate is at least the reserve count,
            // only a physical count above it changes the reserve: an estimate of 4 over a reserve
            // of 2 sets the reserve to 4, while an estimate equal to the reserve leaves it
            // unchanged.
            if (newEstimatedGuestsCount > reserve.GuestsCount)
                session.ChangeReserveGuestsCount(newEstimatedGuestsCount, reserve);
        }

        /// <summary>
        /// Returns whatever editAction produced, or null if TryEditCurrentOrder never invokes the
        /// callback.
        /// </summary>
        private static ISubmittedEntities EditOrderInUse(Func<IOperationService, ISubmittedEntities> editAction)
        {
            // The token expires five seconds after creation and is checked only when the callback
            // begins, so a callback that starts late throws OperationCanceledException instead of
            // editing.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

            ISubmittedEntities entities = null;

            try
            {
                PluginContext.Operations.TryEditCurrentOrder(p =>
                {
                    cts.Token.ThrowIfCancellationRequested();

                    UpdateProgressMessage(p);

                    entities = editAction(p.Item2);
                });
            }
            catch (Exception e) when (e is NotSupportedException || e is OperationCanceledException)
            {
                // Both unsupported current-order editing and the timeout are reported as the
                // in-use error, so callers handle a single exception type.
                throw new EntityAlreadyInUseException(e.Message);
            }

            return entities;
        }

        /// <summary>
        /// Item3 of the callback tuple is the view manager, and the message is shown before the
        /// edit runs.
        /// </summary>
        private static void UpdateProgressMessage(
            (IOrder, IOperationService, IViewManager) p) =>
            p.Item3.ChangeProgressBarMessage("Waiter App is changing the order.");

        /// <summary>
        /// Reads the non-public Actions property of the session's runtime type by reflection and
        /// copies it into a new list. Gives null when the property is absent or its value is not an
        /// IList.
        /// </summary>
        private static IList<object> GetActions(IEditSession session)
        {
            var p = session.GetType()
                .GetProperty("Actions", BindingFlags.NonPublic | BindingFlags.Instance);
            var l = p?.GetValue(session) as IList;

            return l?.OfType<object>().ToList();
        }

        /// <summary>
        /// Each queued action holds its order through a property of type IOrderStub, and that
        /// property is set to the order as fetched now before resubmission. First throws
        /// InvalidOperationException for any action that has no such property.
        /// </summary>
        private static void RefreshOrder(IOperationService operations, Guid orderId, IList<object> actions)
        {
            var order = operations.GetOrderById(orderId);

            foreach (var action in actions)
                action.GetType().GetProperties()
                    .First(x => x.PropertyType == typeof(IOrderStub))
                    .SetValue(action, order);
        }

        /// <summary>
        /// Pairs a new edit session from the service with the order and credentials in an
        /// OrderEditSession.
        /// </summary>
        public static IOrderEditSession CreateOrderEditSession(this IOperationService operations, PluginOrder order,
            ICredentials credentials)
        {
            return new OrderEditSession(operations, operations.CreateEditSession(), order, credentials);
        }

        public static IDisposable AddButtonToPluginsMenu(this IOperationService operationService,
            PluginButton button)
        {
            return operationService.AddButtonToPluginsMenu(button.Caption, button.OnClick);
        }

        /// <summary>
        /// Returns default(T), which is null or zero, when nothing is stored under the key.
        /// Otherwise the stored string is parsed as JSON with the shared serializer options, so
        /// malformed JSON throws JsonException.
        /// </summary>
        public static T GetOrderExternalData<T>(this IOperationService operations, IOrder order, string key)
        {
            var value = operations.TryGetOrderExternalDataByKey(order, key);

            if (value == null)
                return default;

            return JsonSerializer.Deserialize<T>(value, GlobalJsonSerializerOptions.Options);
        }

        /// <summary>
        /// Authenticates through AuthenticateGod, then saves the value in a new order edit session
        /// and submits it immediately.
        /// </summary>
        public static void SaveOrderExternalData<T>(this IOperationService operations, PluginOrder order, string key, T value)
        {
            var credentials = operations.AuthenticateGod();
            operations.CreateOrderEditSession(order, credentials).SaveOrderExternalData(key, value).Submit();
        }

        /// <summary>
        /// The credentials come from the PIN held in Constants.GodPin.
        /// </summary>
        public static ICredentials AuthenticateGod(this IOperationService operations)
        {
            return operations.AuthenticateByPin(Constants.GodPin);
        }

        /// <summary>
        /// Returns the splittable child modifiers of the product's template, flattened out of their
        /// groups with duplicates removed, together with its splittable simple modifiers. Both are
        /// looked up with the configured price category, and a product without a template yields
        /// two empty lists.
        /// </summary>
        public static (IReadOnlyList<IChildModifier>, IReadOnlyList<ISimpleModifier>) GetSplittableModifiers(this IOperationService operations, IProduct product)
        {
            // SafeServices may be null, in which case Guid.Empty is passed as the price category
            // id.
            var waiterServerConfig = Program.SafeServices?.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>();
            var priceCategory = operations.TryGetPriceCategoryById(waiterServerConfig?.CurrentValue.PriceCategoryId ?? Guid.Empty);

            return
                ( 
                    product.Template?.GetSplittableGroupModifiers(priceCategory).SelectMany(x => x.Items).Distinct().ToList() 
                    ?? new List<IChildModifier>(),
                    product.Template?.GetSplittableSimpleModifiers(priceCategory) 
                    ?? Array.Empty<ISimpleModifier>()
                );
        }
        
        /// <summary>
        /// Each stop-list entry becomes a position holding the product id, the product name and the
        /// remaining amount.
        /// </summary>
        public static OutOfStockList GetOutOfStockList(this IOperationService operations)
        {
            var result = new OutOfStockList();

            foreach (var position in operations
                         .GetStopListProductsRemainingAmounts()
                         .Select(x => new OutOfStockPosition(x.Key.Product.Id, x.Key.Product.Name, x.Value)))
            {
                result.Add(position);
            }
            
            return result;
        }
    }
}
