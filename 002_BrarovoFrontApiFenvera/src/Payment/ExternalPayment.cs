/*
 * Integrates an external loyalty service with the host's payment flow. It picks a customer for the
 * order, sends the order to the service and lets the cashier use the cards in the reply, such as
 * discounts, bonuses, cashback or gifts. CollectData must run first: it finds or binds the
 * customer, sends the order once per binding and stores the service's CardResponse as JSON in the
 * payment context. OnPaymentAdded, Pay and ReturnPayment read that JSON back. OnPaymentAdded
 * replaces the host's payment item with an external item whose sum is the discount plus any bonus
 * write-off, submitted under admin PIN credentials. Per-order state (customer, sum, whether the
 * operation was already sent) lives in the IOrderBindingService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Fenvera.Core;
using Brarovo.Front.Api.Fenvera.Core.Api;
using Brarovo.Front.Api.Fenvera.Core.Models;
using Brarovo.Front.Api.Fenvera.Core.Store;
using Brarovo.Front.Api.Fenvera.Core.Store.Abstract;
using Brarovo.Front.Api.Fenvera.Core.WPF;
using Brarovo.Front.Api.Fenvera.Models;
using Brarovo.Front.Api.Fenvera.Services;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Fenvera.Payment
{
    /// <remarks>
    /// Чтобы получить ошибку при создании системы платежей, нужно выбросить исключение из конструктора этого класса.
    /// Аналогично с методами.
    /// </remarks>>
    public class ExternalPayment : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Payment type name that marks a gift certificate. PrepareOperationRequestData matches
        /// payments by Type.Name against it to find the certificate sum.
        /// </summary>
        private readonly String _certificatePaymentName;
        /// <summary>
        /// Client for the remote service. It carries every request in this class: the order
        /// operation, verification, bonus write-off and return.
        /// </summary>
        private readonly RestApi _client;
        private readonly FindUserService _findUserService;
        /// <summary>
        /// Per-order store of the bound customer and the flags CollectData and OnPaymentAdded use
        /// to avoid resending the order or reapplying changes.
        /// </summary>
        private readonly IOrderBindingService _bindingService;
        /// <summary>
        /// Built from the same client in the constructor.
        /// </summary>
        private readonly CodeVerificator _verificator;
        /// <summary>
        /// Registration handle returned when this instance registers as a payment system. Dispose
        /// releases it.
        /// </summary>
        private readonly IDisposable _subscription;
        /// <summary>
        /// Static, so the last constructed instance sets it for every instance. PaymentSystemKey
        /// and PaymentSystemName both return it.
        /// </summary>
        public static string Name { private set; get; }
        /// <summary>
        /// Running total placed on the external payment item. OnPaymentAdded sets it to zero at the
        /// start of each call, and the final percentage message is based on it.
        /// </summary>
        private decimal _paymentSum;

        public ExternalPayment(IOrderBindingService bindingService, RestApi client, FindUserService findUserService, string paymentName,
            string certificatePaymentName)
        {
            _bindingService = bindingService;
            _client = client;
            _findUserService = findUserService;
            ExternalPayment.Name = paymentName;
            this._certificatePaymentName = certificatePaymentName;
            // Registration happens inside the constructor, so the instance is already known to the
            // host once construction returns. The verificator is created afterwards.
            _subscription = PluginContext.Operations.RegisterPaymentSystem(this);
            _verificator = new CodeVerificator(client);
        }

        /// <summary>
        /// Runs before payment. An exception thrown here, either PaymentActionCancelledException or
        /// any other, ends data collection. On success the context holds a serialized
        /// OrderCustomData, which later calls deserialize without a null check.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("CollectData");
            User user = null;
            // A user is read only when a binding already exists. For a new order both stay null,
            // and the loop below starts by searching for a customer.
            var binding = _bindingService.GetBinding(orderId);
            if (binding != null)
            {
                user = _bindingService.GetUser(orderId);
            }

            PluginContext.Log.Info($"[ExternalPayment:CollectData] Recieved {binding}, User {user}");

            CardResponse cardResponse;
            IOrder order1;

            // Each pass reloads the order, so a retry after an error or a reselected customer uses
            // the current sums. The loop leaves only through a break, with a CardResponse, or
            // through an exception.
            while (true)
            {
                PluginContext.Log.Info("while (true)");
                order1 = PluginContext.Operations.GetOrderById(orderId);
                // For a bound customer, the window result decides the path. OK or Back drops the
                // binding and restarts the search. Any other result keeps this customer and
                // continues.
                if (user != null)
                {
                    var result = UserInfoWindow.Show(user);
                    if (result == UserInfoResult.OK || result == UserInfoResult.Back)
                    {
                        // The binding is removed before the state is cleared. The next pass then
                        // takes the search branch and adds a fresh binding.
                        _bindingService.Remove(orderId);
                        user = null;
                        binding = null;
                        continue;
                    }
                }
                else
                {
                    // A null result means no customer was chosen. The whole payment is then
                    // cancelled, not retried.
                    user = _findUserService.TryFindUser(order1);
#pragma warning disable Brarovo_guithread
                    if (user == null)
                        throw new PaymentActionCancelledException();
#pragma warning restore Brarovo_guithread
                }

                // A new binding records the order's FullSum at binding time. An existing one is
                // saved again unchanged under the order id.
                if (binding == null)
                {
                    PluginContext.Log.Info($"[ExternalPayment:CollectData] AddBinding order {order1.Id}, sum {order1.FullSum}");
                    _bindingService.AddBinding(order1.Id, user, order1.FullSum);
                }
                else
                {
                    _bindingService.SaveBinding(order1.Id, binding);
                }

                // The binding is read back after saving, so the IsOperationSend check sees what
                // the store holds.
                binding = _bindingService.GetBinding(order1.Id);
                cardResponse = null;
                // Once the order has been sent for this binding, the cached reply is reused and no
                // request goes out. Repeated CollectData calls for the same order therefore send
                // it only once.
                if (binding.IsOperationSend)
                {
                    cardResponse = binding.CardResponse;
                    break;
                }

                // The request is built from the freshly reloaded order, which includes any gift
                // certificate payments already on it.
                var request = PrepareOperationRequestData(order1, user);
                var response = _client.SendData(request);
                PluginContext.Log.Info($"send operation response StatusCode: {response.StatusCode} ");

                // Any status other than 200 shows the response body to the cashier. Yes repeats
                // the whole pass, including the order reload. No cancels the payment.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (viewManager.ShowYesNoPopup("Fenvera", $"{response.Content}\nПопробовать еще раз?"))
                    {
                        continue;
                    }

                    throw new PaymentActionCancelledException();
                }

                // The reply is cached in the binding together with IsOperationSend before leaving
                // the loop. A later call takes the early break at the IsOperationSend check.
                cardResponse = JsonConvert.DeserializeObject<CardResponse>(response.Content);
                binding.CardResponse = cardResponse;
                binding.IsOperationSend = true;
                _bindingService.SaveBinding(order1.Id, binding);
                break;
            }

            // Here the binding is reconciled with the order's current total. For example, a stored
            // Sum of 900 against a FullSum of 1000 sets Sum to 1000, clears IsChange and saves.
            binding = _bindingService.GetBinding(order1.Id);
            PluginContext.Log.Info($"[ExternalPayment:CollectData] Recived {binding}, user {user}");
            if (binding != null )
            {
                if (binding.IsChange || binding.Sum != order1.FullSum)
                {
                    binding.IsChange = false;
                    binding.Sum = order1.FullSum;
                    _bindingService.SaveBinding(order1.Id, binding);
                }
                else
                {
                    PluginContext.Log.Info($"[ExternalPayment:CollectData] Binding not changed for order {order1.Id}, sum {binding.Sum}");
                }
            }

            // The operation id from the service is copied onto the bound user. ReturnPayment and
            // the write-off then send this user through the custom data or the binding.
            user.OperationId = cardResponse.User.OperationId;
            _bindingService.SaveUserInfo(orderId, user);

            // CheckCards
            if (cardResponse.ChopCard != null || cardResponse.Coupon != null || cardResponse.CashBack != null)
            {

                // Card priority is ChopCard, then Coupon, then CashBack. Only CashBack has its
                // Type forced to the cashback value, so it follows the bonus branch of the switch.
                var card = cardResponse.ChopCard ?? cardResponse.Coupon;
                if (card == null)
                {
                    card = cardResponse.CashBack;
                    card.Type = "Кешбек";
                }
                // A non-empty Message is preferred. Otherwise the NotEnough text is shown.
                var message = !string.IsNullOrEmpty(card.Message) ? card.Message : card.NotEnough;
                // The card's Type string picks the dialog. The discount type needs nothing here
                // and is applied later in OnPaymentAdded. Unlisted types fall through to default
                // and are ignored.
                switch (card.Type)
                {
                    case "Скидка":
                        break;
                    case "Кешбек":
                    case "Бонусы":
                        if (!string.IsNullOrEmpty(message))
                        {
                            OkWindow.Show(message, "Fenvera");
                        }
                        // WillSpend is reset before asking. It becomes true only if the cashier
                        // agrees and, when required, verification succeeds. OnPaymentAdded reads
                        // this flag from the stored reply.
                        card.WillSpend = false;
                        try
                        {
#pragma warning disable Brarovo_guithread
                            // The prompt shows the balance (ExistedSum) and the amount that may be
                            // spent (AllowedSum). Answering No leaves WillSpend false.
                            if (viewManager.ShowYesNoPopup("Fenvera", $"На счету {card.ExistedSum} баллов. " +
                                                                                  $"\nДоступно для списания {card.AllowedSum}. Списать?"))
                            {
                                var verifyed = false;
                                // Если скидка/бонус 
                                if (cardResponse.NeedVerify)
                                {
                                    // When the service requires it, a verification request is sent
                                    // for the reply's user. The returned Number is then entered in
                                    // a separate window.
                                    var response = _client.Verify(new ConfirmRequest()
                                    {
                                        User = cardResponse.User
                                    });

                                    if (response.StatusCode != HttpStatusCode.OK)
                                    {
                                        OkWindow.Show(response.Content, "Fenvera");
                                        // This break leaves the switch, not a loop. A failed
                                        // verification request therefore skips the rest of the
                                        // case with WillSpend still false.
                                        break;
                                    }

                                    var verifyResponse = JsonConvert.DeserializeObject<VerifyResponse>(response.Content);

                                    // The verification window runs on its own thread. Its result
                                    // reaches the outer method through the captured verifyed
                                    // variable.
                                    var windowThread = new System.Threading.Thread(() =>
                                    {
                                        verifyed = VerifyWindowStart(verifyResponse.Number.ToString(), cardResponse.User);
                                    });
#pragma warning restore Brarovo_guithread

                                    // WPF windows need a single-threaded apartment. Join then
                                    // blocks CollectData until the window thread ends, so verifyed
                                    // is final when it is read below.
                                    windowThread.SetApartmentState(System.Threading.ApartmentState.STA);
                                    windowThread.Start();
                                    windowThread.Join();
                                }
                                else
                                {
                                    // No verification is needed, so agreeing is enough to mark the
                                    // card for spending.
                                    verifyed = true;
                                }

                                if (verifyed)
                                {
                                    card.WillSpend = true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error(e.ToString());
                            throw;
                        }

                        break;
                    // For a gift, accepting continues with no change. Declining cancels the whole
                    // payment.
                    case "Подарок":
                        if (viewManager.ShowYesNoPopup("Fenvera", $"{message}\nИспользовать?"))
                        {
                        }
                        else
                        {
                            throw new PaymentActionCancelledException();
                        }

                        break;
                    default:
                        break;

                }
            }

            // Saving data to order for future handling
            context.SetCustomData(JsonConvert.SerializeObject(new OrderCustomData
            {
                CardResponse = cardResponse
            }));
        }

        /// <summary>
        /// Подготавливает данные для OrderRequest
        /// </summary>
        private Models.Order PrepareOperationRequestData(IOrder order, User user)
        {
            // Builds the request for the order operation. Only the first point of sale of the host
            // terminal is used, and it is null if the terminal has none.
            var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault();
            var giftCertificate = order.Payments.FirstOrDefault(p => p.Type.Name == this._certificatePaymentName);
            // Worked example: ResultSum 1000 with a certificate payment of 300 gives 700. With no
            // certificate payment, the null check makes it 0 and the value is the full ResultSum.
            // Only the first matching payment is subtracted.
            var sumGiftCertificate = order.ResultSum - (giftCertificate?.Sum ?? 0);

            // The Guests cast succeeds only when the host's Guests object is a
            // List<IOrderGuestItem> at runtime. The Select/ToList call copies the item sequence
            // into a new list.
            return new Models.Order()
            {
                Cashier = order.Cashier,
                Guests = (List<IOrderGuestItem>)order.Guests,
                OrderNumber = order.Number,
                Sum = order.FullSum,
                SumWithDiscount = order.ResultSum,
                SumGiftCertificate = sumGiftCertificate,
                OrderList = order.Items.Select(item => item).ToList(),
                PointOfSale = pointOfSale,
                Barcode = user.Barcode,
                UserId = user.UserId
            };
        }

        /// <summary>
        /// Makes no call to the service. It only enriches the stored custom data for the later
        /// steps.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var orderId = order.Id;
            try
            {
                PluginContext.Log.Info($"Оплата заказа");
                // Проверка перед оплатой
                var binding = _bindingService.GetBinding(orderId);

                PluginContext.Log.Info($"[ExternalPayment:Pay] Recived binding: sum {binding?.Sum}, isChange {binding?.IsChange} isPaymentAdded {binding?.PaymentAdded}, user {binding?.User.UserId}");

                // The custom data comes from CollectData. The binding's user, which holds the
                // OperationId set there, replaces the user in the stored reply when a binding
                // exists.
                var customData = JsonConvert.DeserializeObject<OrderCustomData>(context.GetCustomData());
                if (binding != null)
                {
                    customData.CardResponse.User = binding.User;
                }
                // The point of sale is stored as a nested JSON string inside the custom data JSON.
                customData.PointOfSale = JsonConvert.SerializeObject(pointOfSale);

                context.SetCustomData(JsonConvert.SerializeObject(customData));

                // Logs the payments on the freshly read order, for diagnostics only.
                foreach (var item in PluginContext.Operations.GetOrderById(orderId).Payments)
                {
                    PluginContext.Log.Info($"[ExternalPayment:Pay] payment item: {item.Type.Name}, {item.Sum}, {item.Status}");
                }

                PluginContext.Log.Info($"Оплата заказа завершена");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                // Any failure above, including bad custom data, reaches the host as
                // PaymentActionFailedException with the original message appended.
                throw new PaymentActionFailedException("В процессе оплаты произошла ошибка " + e.Message + " ");
            }

        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // An emergency cancel is handled exactly like a normal return, with the same
            // arguments.
            PluginContext.Log.InfoFormat("EmergencyCancelPayment");
            PluginContext.Log.InfoFormat("Cancel {0}", sum);
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Sends a return for the given sum with the user stored in the custom data by CollectData
        /// and Pay.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info("ReturnPayment");
            var customData = JsonConvert.DeserializeObject<OrderCustomData>(context.GetCustomData());
            var response = _client.OperationReturn(new ReturnPayment() { Sum = sum, User = customData.CardResponse.User });
            // если не прошли авторизацию по телефону, то можно провести возврат без программы лояльности
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // Only a 400 response asks the cashier. Yes finishes the return without the
                // loyalty program, and No fails it. Other non-200 codes return without any prompt.
                if (!YesNoWindow.Show("Провести возврат без программы лояльности?", "Fenvera"))
                    throw new PaymentActionFailedException();
            }
        }

        /// <summary>
        /// Runs after the host adds this payment type. It swaps the host item for an external item
        /// with the loyalty amounts. All exceptions are caught and logged. The final throw happens
        /// only on success.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] Start payment count: {order.Payments.Count()}");
            foreach (var item in order.Payments)
            {
                PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] payment item: {item.Type.Name}, {item.Sum}, {item.Status}");
            }

            // success becomes true once any sum adjustment path finishes. It decides whether the
            // method ends by throwing at the bottom.
            bool success = false;
            try
            {
                PluginContext.Log.Info($"OnPaymentAdded");
                var customData = JsonConvert.DeserializeObject<OrderCustomData>(context.GetCustomData());
                var cardResponse = customData.CardResponse;
                Card card = null;
                // The field is reset each call. For a given order it then totals only this call's
                // discount and write-off.
                _paymentSum = 0;
                decimal paymentDiscount = 0;
                string cardType = "";

                #region Создание платежа

                PluginContext.Log.Info($"OnPaymentAdded:common - trying to create edit session");
                // Each edit session is submitted separately below. Later stages open new sessions
                // and reload the order, so they work from the state the host has saved.
                var externalEditSession = operationService.CreateEditSession();
                PluginContext.Log.Info($"OnPaymentAdded:common - edit session created");


                var additionalData = new ExternalPaymentItemAdditionalData();
                var currentOrder = operationService.GetOrderById(order.Id);
                PluginContext.Log.Info($"OnPaymentAdded:common - trying to remove existing payment {paymentItem.Type.Name} with sum {paymentItem.Sum} from order");
                // The host item is deleted and an external item with sum 0 is added in its place.
                // The stored custom data is then attached to the new item.
                externalEditSession.DeletePaymentItem(paymentItem, currentOrder);
                PluginContext.Log.Info($"OnPaymentAdded:common - payment {paymentItem.Type.Name} with sum {paymentItem.Sum} removed");
                PluginContext.Log.Info("OnPaymentAdded:common - trying to add new payment " + paymentItem.Type.Name + ", custom data " + additionalData.CustomData);
                var hostPayment = externalEditSession.AddExternalPaymentItem(0, false, additionalData,
                    null, paymentItem.Type, currentOrder);
                PluginContext.Log.Info("OnPaymentAdded:common - new payment added");
                // Сохранение кастомной даты для дальнейшей обработки заказа
                externalEditSession.ChangePaymentItemCustomData(context.GetCustomData(), hostPayment, currentOrder);

                // Changes are submitted with the admin PIN credentials. A wrong PIN throws
                // AuthenticationException, which is handled in the outer catch.
                var credentials = operationService.AuthenticateByPin(Plugin.AdminPin);

                PluginContext.Log.Info("OnPaymentAdded:common - trying to submit changes");
                var savedEntities = operationService.SubmitChanges(externalEditSession, credentials);
                PluginContext.Log.Info("OnPaymentAdded:common - changes submitted");
                // This is the saved counterpart of the new item. Later stages change its sum when
                // it is not null, and otherwise rebuild the item.
                var orderPayment = savedEntities.Get(hostPayment);
                #endregion

                #region Запись определяем карту

                // Определяем карту skidka
                if (cardResponse.Discount != null)
                {
                    // Discount priority is the Discount card, then a ChopCard whose type is the
                    // discount type, then a Coupon of that type. If none matches, cardType stays
                    // empty and the discount stage is skipped.
                    card = cardResponse.Discount;
                    cardType = "Скидка";
                }
                else if (cardResponse.ChopCard != null && cardResponse.ChopCard.Type == "Скидка")
                {
                    card = cardResponse.ChopCard;
                    cardType = "Скидка";
                }
                else if (cardResponse.Coupon != null && cardResponse.Coupon.Type == "Скидка")
                {
                    card = cardResponse.Coupon;
                    cardType = "Скидка";

                }
                if (cardType == "Скидка")
                {
                    PluginContext.Log.Info("Скидка " + card.Value);
                    // This retries until the discount edit is submitted, pausing 100 ms after each
                    // failure, at most 10 times. A wrong admin PIN is not retried: it and the last
                    // failure go to the outer catch.
                    var attempts = 0;
                    while (true)
                    {
                        try
                        {
                            externalEditSession = operationService.CreateEditSession();
                            currentOrder = operationService.GetOrderById(order.Id);

                            // If the earlier submit returned a saved item, only its sum changes,
                            // to card.Sum. If not, the host item is replaced again with an
                            // external item of that sum.
                            if (orderPayment != null)
                            {
                                externalEditSession.ChangePaymentItemSum(card.Sum, 0, card.Sum, orderPayment, currentOrder);
                            }
                            else
                            {
                                additionalData = new ExternalPaymentItemAdditionalData();
                                externalEditSession.DeletePaymentItem(paymentItem, currentOrder);
                                hostPayment = externalEditSession.AddExternalPaymentItem(card.Sum, false, additionalData,
                                    null, paymentItem.Type, currentOrder);
                                // Сохранение кастомной даты для дальнейшей обработки заказа
                                externalEditSession.ChangePaymentItemCustomData(context.GetCustomData(), hostPayment, currentOrder);
                            }

                            credentials = operationService.AuthenticateByPin(Plugin.AdminPin);

                            savedEntities = operationService.SubmitChanges(externalEditSession, credentials);

                            if (orderPayment == null)
                            {
                                orderPayment = savedEntities.Get(hostPayment);
                            }

                            // Both totals grow only after a successful submit. With card.Sum 150,
                            // for example, paymentDiscount and _paymentSum each become 150.
                            paymentDiscount += card.Sum;
                            _paymentSum += card.Sum;
                            success = true;

                            break;
                        }
                        catch (Exception e) when (e is not Exceptions.AuthenticationException && ++attempts < 10)
                        {
                            System.Threading.Thread.Sleep(100);
                            PluginContext.Log.Info(e.ToString());
                        }
                    }
                }

                #endregion

                // The same card priority as in CollectData applies here, so this picks the card
                // that the cashier was asked about there.
                if (cardResponse.ChopCard != null || cardResponse.Coupon != null || cardResponse.CashBack != null)
                {
                    card = cardResponse.ChopCard ?? cardResponse.Coupon;

                    // A CashBack card gets its Type forced to the cashback value here too,
                    // matching what CollectData stored.
                    if (card == null)
                    {
                        card = cardResponse.CashBack;
                        card.Type = "Кешбек";
                    }

                    //Если не убрано списание, проверяем конечную цену заказа, и доступное количество баллов и смотрим сколько можно списать
                    if (!card.WillSpend)
                    {
                        // When spending was not agreed, an edit session is built that sets the
                        // item to the discount amount only. The loop always leaves on its first
                        // pass.
                        while (true)
                        {
                            // Если списание убрано
                            externalEditSession = operationService.CreateEditSession();
                            currentOrder = operationService.GetOrderById(order.Id);
                            if (orderPayment != null)
                            {
                                externalEditSession.ChangePaymentItemSum(paymentDiscount, 0, paymentDiscount, orderPayment, currentOrder);
                            }
                            else
                            {
                                additionalData = new ExternalPaymentItemAdditionalData();
                                externalEditSession.DeletePaymentItem(paymentItem, currentOrder);
                                hostPayment = externalEditSession.AddExternalPaymentItem(paymentDiscount, false, additionalData,
                                    null, paymentItem.Type, currentOrder);
                                externalEditSession.ChangePaymentItemSum(paymentDiscount, 0, paymentDiscount, hostPayment, currentOrder);
                                // Сохранение кастомной даты для дальнейшей обработки заказа
                                externalEditSession.ChangePaymentItemCustomData(context.GetCustomData(), hostPayment, currentOrder);
                            }
                            success = true;
                            break;

                        }
                    }
                    else
                    {
                        // Активация скидки

                        while (true)
                        {
                            // This is the amount still payable after the discount. For example, a
                            // ResultSum of 1000 minus a _paymentSum of 150 gives 850.
                            var summ1 = order.ResultSum - _paymentSum;

#pragma warning disable Brarovo_guithread
                            // The dialog gets the lesser of AllowedSum and the remaining amount.
                            // With 850 remaining, an AllowedSum of 500 gives 500 and an AllowedSum
                            // of 900 gives 850. Its result is sent as BonusWriteOff.
                            var writeOff = WriteOff.Show((card.AllowedSum >= summ1) ? summ1 : card.AllowedSum);
#pragma warning restore Brarovo_guithread

                            var writeOffResponse = _client.WriteOff(new WriteOffRequest()
                            {
                                BonusWriteOff = writeOff,
                                PointOfSale = operationService.GetHostRestaurant(),
                                User = cardResponse.User
                            });

                            // Only a 200 write-off response updates the payment item. Other
                            // responses show the body and offer a retry, which opens the dialog
                            // again with fresh values.
                            if (writeOffResponse.StatusCode == HttpStatusCode.OK)
                            {
                                var confirmResponse = JsonConvert.DeserializeObject<ConfirmResponse>(writeOffResponse.Content);

                                try
                                {
                                    // The item total becomes the discount plus the write-off. For
                                    // example, 150 plus 500 gives 650.
                                    _paymentSum = paymentDiscount + writeOff;

                                    externalEditSession = operationService.CreateEditSession();
                                    currentOrder = operationService.GetOrderById(order.Id);

                                    if (orderPayment != null)
                                    {
                                        externalEditSession.ChangePaymentItemSum(_paymentSum, 0, _paymentSum, orderPayment, currentOrder);
                                    }
                                    else
                                    {
                                        additionalData = new ExternalPaymentItemAdditionalData();
                                        externalEditSession.DeletePaymentItem(paymentItem, currentOrder);
                                        hostPayment = externalEditSession.AddExternalPaymentItem(_paymentSum, false, additionalData,
                                            null, paymentItem.Type, currentOrder);
                                        // Сохранение кастомной даты для дальнейшей обработки заказа
                                        externalEditSession.ChangePaymentItemCustomData(context.GetCustomData(), hostPayment, currentOrder);
                                    }

                                    credentials = operationService.AuthenticateByPin(Plugin.AdminPin);

                                    operationService.SubmitChanges(externalEditSession, credentials);
                                }
                                catch (Exception e)
                                {
                                    // A failed submit here is logged after a 100 ms pause and not
                                    // retried. The confirmation message is still shown and success
                                    // is still set.
                                    System.Threading.Thread.Sleep(100);
                                    PluginContext.Log.Info(e.ToString());
                                }

#pragma warning disable Brarovo_guithread

                                OkWindow.Show(confirmResponse.Message, "Fenvera");
#pragma warning restore Brarovo_guithread
                                success = true;
                                break;
                            }
                            else
                            {
#pragma warning disable Brarovo_guithread
                                // Declining the retry leaves the loop. success keeps its earlier
                                // value, which is true only if a discount was applied.
                                if (!viewManager.ShowYesNoPopup("Fenvera", $"{writeOffResponse.Content}\nПовторить попытку?"))
#pragma warning restore Brarovo_guithread
                                {
                                    break;
                                }

                            }
                        }
                    }
                }

#pragma warning disable Brarovo_guithread
                // The percentage is taken against FullSum. For example, 650 of 1000 shows 65.00%.
                // A FullSum of zero makes the decimal division throw, and the outer catch only
                // logs that.
                OkWindow.Show($"Скидка составила {_paymentSum / order.FullSum * 100:N2}%", "Fenvera");
#pragma warning restore Brarovo_guithread

                // The binding is marked as paid and synced to the current total, so CollectData's
                // reconciliation finds nothing changed.
                var userInfo = _bindingService.GetBinding(order.Id);
                PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] Recived binding: sum {userInfo?.Sum}, isChange {userInfo?.IsChange} isPaymentAdded {userInfo?.PaymentAdded}, user {userInfo?.User.UserId}");
                if (userInfo != null)
                {
                    userInfo.PaymentAdded = true;
                    userInfo.Sum = order.FullSum;
                    userInfo.IsChange = false;
                    PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] SaveBinding order {order.Id}, sum {userInfo.Sum}");
                    _bindingService.SaveBinding(order.Id, userInfo);
                }

                foreach (var item in order.Payments)
                {
                    PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] payment item: {item.Type.Name}, {item.Sum}, {item.Status}");
                }
                PluginContext.Log.Info($"OnPaymentAdded end");
            }
            catch (Exception e)
            {
                // A wrong admin PIN, including one raised during the discount retries, gets a
                // message to the cashier. Every exception is logged and swallowed, so success
                // keeps whatever value it had reached.
                if (e is Exceptions.AuthenticationException)
                {
                    OkWindow.Show("Введен некорректный пин-код администратора.\n Укажите корректный пин-код в личном кабинете Fenvera.",
                        "Fenvera");
#pragma warning restore Brarovo_guithread
                }
                PluginContext.Log.Error(e.ToString());
            }
            PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] End payment count: {order.Payments.Count()}");

            foreach (var item in order.Payments)
            {
                PluginContext.Log.Info($"[ExternalPayment:OnPaymentAdded] payment item: {item.Type.Name}, {item.Sum}, {item.Status}");
            }
            // A successful adjustment ends by throwing PaymentActionCancelledException to the
            // host, after the external item has been submitted in place of the added one. A
            // failure that was caught returns normally.
            if (success)
            {

#pragma warning disable Brarovo_guithread
                throw new PaymentActionCancelledException();
#pragma warning restore Brarovo_guithread
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"OnPreliminaryPaymentEditing");
            // Every preliminary edit is allowed without any check.
            return true;
        }

        [SuppressMessage("ReSharper", "Brarovo_guithread")]
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Logs the call and nothing else. No return is sent to the service.
            PluginContext.Log.Info($"ReturnPaymentWithoutOrder");
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Logs only. CanPaySilently returns false for every input.
            PluginContext.Log.Info($"PaySilently");
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"EmergencyCancelPaymentSilently");
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Silent payment is refused for any sum, order or payment type.
            return false;
        }

        /// <summary>
        /// The key and the display name are the same shared static Name.
        /// </summary>
        public string PaymentSystemKey { get { return Name; } }
        public string PaymentSystemName { get { return Name; } }

        public void Dispose()
        {
            try
            {
                // Any exception while unregistering the payment system is ignored, so Dispose
                // never throws.
                _subscription.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        private bool VerifyWindowStart(string code, User user)
        {
            // Hosts the verification control in a borderless, topmost, centred window that sizes
            // to its content. The control is built with the client, the code and the user.
            var vs = new VerifyWindow(_client, code, user, 4);
            
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ShowActivated = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Content = vs
            };
            // When the window closes, the dispatcher's nested frames are exited. This ends the
            // message loop ShowDialog runs on this dedicated thread.
            window.Closed += (s, e) =>
            {
                Dispatcher.ExitAllFrames();
            };
            window.ShowDialog();
            // The result is whatever the control reports when the window closes.
            return vs.Success;
        }

        public override object InitializeLifetimeService()
        {
            PluginContext.Log.Info($"InitializeLifetimeService in {PaymentSystemName}");
            // For a MarshalByRefObject, returning null gives the remoting lease an infinite
            // lifetime, so the object is not collected while the host holds a proxy.
            return null;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Logs only. No return request is sent.
            PluginContext.Log.Info($"ReturnPaymentSilently");
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Logs only. Deleting the item leaves the binding and stored data unchanged.
            PluginContext.Log.Info($"OnPaymentDeleting");
        }
    }
}
