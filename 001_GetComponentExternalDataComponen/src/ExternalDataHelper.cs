/*
 * Extension methods read, test, write and delete JSON-serialized values stored under string keys
 * in an order's external data. A static constructor subscribes to screen change notifications and
 * records the id of the order shown in an edit screen, or Guid.Empty otherwise. The two async Try
 * methods compare the order against that id. For the edited order, they run the change through
 * TryEditCurrentOrder. For any other order, they run a background loop that reloads the order and
 * repeats the call while it fails with a modified or in-use exception. Several methods wrap
 * failures in ExternalDataComponentException, keeping only the message.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;

namespace Get.Component.ExternalDataComponent
{
    public static class ExternalDataHelper
    {
        /// <summary>
        /// Holds the screen change subscription for the lifetime of the process; it is assigned
        /// once and never read.
        /// </summary>
        static IDisposable _subscription;

        /// <summary>
        /// Guid.Empty means no order edit screen is active, so no order id can match it.
        /// </summary>
        static Guid _сurrenOrderId { get; set; } = Guid.Empty;

        /// <summary>
        /// Runs on first use of any member, so screens opened before that are not seen until the
        /// next screen change.
        /// </summary>
        static ExternalDataHelper()
        {
            _subscription = PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged);
        }

        static void OnScreenChanged(IScreen currentScreen)
        {
            // Any other screen clears the id, which sends later Try calls to the background path.
            if (currentScreen is IOrderEditScreen orderEditScreen)
            {
                _сurrenOrderId = orderEditScreen.Order.Id;
            }
            else
            {
                _сurrenOrderId = Guid.Empty;
            }
        }

        //для получения данных из заказа по ключу, если
        //данные свойства существуют и данные получены успешно, вернет true
        //если данные свойства не существуют, вернет false
        public static bool ExternalDataTryGetByKey<T>(this IOrder order, string externalDataKey, out T deserializedObject)
        {
            try
            {
                string externalDataFromOrder = order.TryGetOrderExternalDataByKey(externalDataKey);

                // A null or empty stored string counts as absent, so a key holding "" also returns
                // false.
                if (string.IsNullOrEmpty(externalDataFromOrder))
                {
                    deserializedObject = default(T);
                    return false;
                }

                // If the stored text is the JSON literal null, this yields default(T) but the
                // method still returns true.
                deserializedObject = JsonConvert.DeserializeObject<T>(externalDataFromOrder);
                return true;
            }
            catch (Exception ex)
            {
                // Only the message survives; the inner exception and its type are not attached.
                throw new ExternalDataComponentException(ex.Message);
            }
        }

        //для добавления или обновления данных по ключу, внутри используется API модель,
        //автоматически сериализует объект и упаковывает его к ExternalData по ключу 
        public static void ExternalDataAddOrUpdate<T>(this IOrder order, IOperationService operationService, ICredentials credentials, string externalDataKey, T objectToUpdate)
        {
            try
            {
                string serializeObj = JsonConvert.SerializeObject(objectToUpdate);
                // Writes through the caller's operation service, without reloading the order or
                // retrying.
                operationService.AddOrderExternalData(externalDataKey, serializeObj, false, order, credentials);
            }
            catch (Exception ex)
            {
                throw new ExternalDataComponentException(ex.Message);
            }
        }

        //для того чтоб удостовериться что данные по ключу существуют,
        //true - свойство существует, false - не существует 
        public static bool ExternalDataContains(this IOrder order, string externalDataKey)
        {
            // Gives the same true or false answer as ExternalDataTryGetByKey, but does not
            // deserialize the value.
            string externalDataFromOrder = order.TryGetOrderExternalDataByKey(externalDataKey);

            if (string.IsNullOrEmpty(externalDataFromOrder))
            {
                return false;
            }
            
            return true;
        }

        //для удаления данных по ключу, внутри используется API модель
        public static void ExternalDataDelete(this IOrder order, IOperationService operationService, ICredentials credentials, string externalDataKey)
        {
            // No wrapping here, so exceptions from the service reach the caller unchanged.
            operationService.DeleteOrderExternalData(externalDataKey, order, credentials);
        }

        public static async Task ExternalDataTryDelete(this IOrder order, ICredentials credentials, string externalDataKey)
        {
            try
            {
                if (order.Id == _сurrenOrderId)
                {
                    // Edits the open order through the operation service supplied in the callback
                    // tuple. The method then returns without starting a task.
                    PluginContext.Operations.TryEditCurrentOrder((tuple) =>
                    {
                        tuple.operationService.DeleteOrderExternalData(externalDataKey, order, credentials);

                        PluginContext.Log.Info($"[TryEditOrderContext]External data successful deleted from order {order.Number}!");
                    });
                    return;
                }

                // The retry loop runs on a thread-pool thread, and the returned task completes
                // when the deletion succeeds.
                await Task.Run(() =>
                {
                    bool externalDataWasDeleted;
                    do
                    {
                        try
                        {
                            // Reloads before every attempt so the call works on the latest stored
                            // revision of the order.
                            order = order.GetUpdatedOrder();
                            PluginContext.Operations.DeleteOrderExternalData(externalDataKey, order, credentials);

                            externalDataWasDeleted = true;
                            PluginContext.Log.Info($"[TaskRunContext]External data successful deleted from order {order.Number}!");

                        }
                        catch (EntityModifiedException)
                        {
                            externalDataWasDeleted = false;
                            // A conflict reloads the order here and again at the top of the next
                            // pass.
                            order = order.GetUpdatedOrder();
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            externalDataWasDeleted = false;
                            order = order.GetUpdatedOrder();
                        }

                    } while (!externalDataWasDeleted);
                });
            }
            catch (Exception ex)
            {
                throw new ExternalDataComponentException(ex.Message);
            }
        }

        //для добавления данных по ключу, внутри используется API модель,
        //автоматически сериализует объект и упаковывает его к ExternalData по ключу
        public static async Task ExternalDataTryAdd<T>(this IOrder order, ICredentials credentials, string externalDataKey, T objectToAdd)
        {
            try
            {
                if (order.Id == _сurrenOrderId)
                {
                    PluginContext.Operations.TryEditCurrentOrder((tuple) =>
                    {
                        // Serialization happens inside the callback, so a serialization error
                        // surfaces from the edit call and is wrapped below.
                        string serializeObj = JsonConvert.SerializeObject(objectToAdd);
                        tuple.operationService.AddOrderExternalData(externalDataKey, serializeObj, false, order, credentials);

                        PluginContext.Log.Info($"[TryEditOrderContext]External data successful added to order {order.Number}!");
                    });
                    return;
                }

                await Task.Run(() =>
                {

                    bool externalDataWasAdded;
                    do
                    {
                        try
                        {
                            order = order.GetUpdatedOrder();
                            // The object is serialized again on each attempt, so changes made to
                            // it between retries are picked up.
                            string serializeObj = JsonConvert.SerializeObject(objectToAdd);
                            PluginContext.Operations.AddOrderExternalData(externalDataKey, serializeObj, false, order, credentials);

                            externalDataWasAdded = true;
                            PluginContext.Log.Info($"[TaskRunContext]External data successful added to order {order.Number}!");

                        }
                        catch (EntityModifiedException)
                        {
                            externalDataWasAdded = false;
                            order = order.GetUpdatedOrder();
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // As in ExternalDataTryDelete, the in-use case is treated the same as
                            // the modified case.
                            externalDataWasAdded = false;
                            order = order.GetUpdatedOrder();
                        }

                    } while (!externalDataWasAdded);
                });
            }
            catch (Exception ex)
            {
                throw new ExternalDataComponentException(ex.Message);
            }
        }

        public static IOrder GetUpdatedOrder(this IOrder order)
        {
            // Fetches the order again by its id, so callers must reassign the result to see the
            // current state.
            return PluginContext.Operations.GetOrderById(order.Id);
        }       
    }
}
