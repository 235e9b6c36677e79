/*
 * Wraps one order and a front API edit session so callers can queue order changes in a chain and
 * send them together. Most methods look up catalog objects by id through _operations, then queue a
 * change on _editSession against FrontOrder and return this. Submit sends everything queued with
 * the session's Credentials and then refreshes PluginOrder, so queued changes take effect only
 * once Submit is called. Table changes, printing, cooking starts, bill cancelling, order deletion
 * and service stops do not queue anything. They run their own immediate EditOrder, DeleteOrder or
 * StopService calls through _operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

using Arbus.Network;
using WaiterServer.Application.Integrations.Card5.Entities;

using Microsoft.Extensions.Logging;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;

using WaiterServer.Application.Extensions;
using WaiterServer.Application.Integrations.Card5;
using WaiterServer.Domain.Models;
using WaiterServer.Infrastructure.Logging;

using Waiter.Shared.Domain.Food;
using Waiter.Shared.Domain.OrderAggregate;
using Waiter.Shared.Domain.OrderPaymentAggregate;
using Waiter.Shared.Marking;
using Waiter.Shared.Network.DTO;
using PaymentTypeKind = Waiter.Shared.Domain.OrderPaymentAggregate.PaymentTypeKind;


namespace WaiterServer.Infrastructure
{
  public class OrderEditSession : IOrderEditSession
  {
    /// <summary>
    /// Used for catalog lookups by id, for permission checks, for the immediate operations and for
    /// the final EditOrder in Submit.
    /// </summary>
    private readonly IOperationService _operations;
    /// <summary>
    /// Collects the queued changes. Nothing here reaches the order until Submit passes this session
    /// to _operations.EditOrder.
    /// </summary>
    private readonly IEditSession _editSession;
    private readonly ILogger<OrderEditSession> _logger;

    /// <summary>
    /// The logger comes from LogHost rather than from the constructor arguments.
    /// </summary>
    public OrderEditSession(IOperationService operations,
                            IEditSession editSession,
                            PluginOrder pluginOrder,
                            ICredentials credentials)
    {
      _operations = operations;
      _editSession = editSession;
      _logger = LogHost.GetLogger<OrderEditSession>();

      PluginOrder = pluginOrder;
      Credentials = credentials;
    }

    public PluginOrder PluginOrder { get; }

    /// <summary>
    /// Read through PluginOrder on every access rather than stored, so it follows whatever
    /// PluginOrder currently exposes, including after ForceUpdate.
    /// </summary>
    public IOrder FrontOrder => PluginOrder.FrontOrder;

    public ICredentials Credentials { get; }

    /// <summary>
    /// Sends all queued changes in one EditOrder call for PluginOrder.Id, then refreshes
    /// PluginOrder so later reads see the server's state. If EditOrder throws, the refresh is not
    /// run.
    /// </summary>
    public ISubmittedEntities Submit()
    {
      var result = _operations.EditOrder(Credentials, _editSession, PluginOrder.Id);
      PluginOrder.ForceUpdate(_operations);
      return result;
    }

    /// <summary>
    /// Payments with status Processed are left untouched. External payments need the separate
    /// delete call, and every other unprocessed payment uses the regular one. An order with no
    /// payments queues nothing.
    /// </summary>
    public IOrderEditSession DeletePaymentItems()
    {
      foreach (var item in FrontOrder.Payments)
      {
        if (item.Status == PaymentStatus.Processed)
        {
          continue;
        }
        if (item.IsExternal)
        {
          _editSession.DeleteExternalPaymentItem(item, FrontOrder);
        }
        else
        {
          _editSession.DeletePaymentItem(item, FrontOrder);
        }
      }
      return this;
    }

    /// <summary>
    /// Items are added one by one in list order through the dispatching AddPaymentItem, so each one
    /// gets the handling for its own payment kind.
    /// </summary>
    public IOrderEditSession AddPaymentItems(IReadOnlyList<PaymentItem> paymentItems)
    {
      foreach (var paymentItem in paymentItems)
      {
        AddPaymentItem(paymentItem);
      }

      return this;
    }

    /// <summary>
    /// A string value is stored as it is, while any other value is serialized to JSON with the
    /// shared options. For example, "abc" is stored as abc, not as "\"abc\"", and 5 is stored as 5.
    /// </summary>
    public IOrderEditSession SaveOrderExternalData<T>(string key, T value)
    {
      var jsonValue = (object)value as string
                      ?? JsonSerializer.Serialize(value, GlobalJsonSerializerOptions.Options);

      _editSession.AddOrderExternalData(key, jsonValue, false, FrontOrder);

      return this;
    }

    public IOrderEditSession DeleteOrderExternalData(string key)
    {
      _editSession.DeleteOrderExternalData(key, FrontOrder);
      return this;
    }

    /// <summary>
    /// Card5 bonus and deposit payments carry the card's wallets as extra data. The three external
    /// kinds go through the private overload with no extra data, which also sets the sum
    /// afterwards. Every other kind is a plain add with no extra data and no sum change.
    /// </summary>
    public IOrderEditSession AddPaymentItem(PaymentItem paymentItem)
    {
      if (paymentItem.PaymentType.Kind == PaymentTypeKind.Card5Bonus)
      {
        AddCardBonusPaymentItem(paymentItem);
      }
      else if (paymentItem.PaymentType.Kind == PaymentTypeKind.Card5Deposit)
      {
        AddCardDepositPaymentItem(paymentItem);
      }
      else if (paymentItem.PaymentType.Kind == PaymentTypeKind.External
               || paymentItem.PaymentType.Kind == PaymentTypeKind.ExternalCard
               || paymentItem.PaymentType.Kind == PaymentTypeKind.ExternalLoyalty)
      {
        AddPaymentItem(paymentItem, null);
      }
      else
      {
        _editSession.AddPaymentItem(paymentItem.Sum, null, _operations.GetPaymentTypeById(paymentItem.PaymentType.Id), FrontOrder);
      }
      return this;
    }

    public IOrderEditSession AddCardBonusPaymentItem(PaymentItem paymentItem)
    {
      // Only wallets whose program type is Bonus are attached. The list may be empty, and the
      // payment is still added.
      var wallets = _operations.GetCardWallets(PluginOrder).Where(x => x.ProgramType == ProgramType.Bonus);
      AddCardPaymentItem(paymentItem, wallets.ToList());
      return this;
    }

    public IOrderEditSession AddCardDepositPaymentItem(PaymentItem paymentItem)
    {
      // Only wallets whose program type is Money are attached.
      var wallets = _operations.GetCardWallets(PluginOrder).Where(x => x.ProgramType == ProgramType.Money);
      AddCardPaymentItem(paymentItem, wallets.ToList());
      return this;
    }

    /// <summary>
    /// The wallet list is serialized to JSON and carried as CustomData on the payment. An empty
    /// list serializes to [].
    /// </summary>
    public IOrderEditSession AddCardPaymentItem(PaymentItem paymentItem, IReadOnlyList<CachedWallet> wallets)
    {
      var customData = JsonSerializer.Serialize(wallets, GlobalJsonSerializerOptions.Options);
      var additionalData = new ExternalPaymentItemAdditionalData { CustomData = customData };
      AddPaymentItem(paymentItem, additionalData);
      return this;
    }

    /// <summary>
    /// Adds the payment with the given sum, then calls ChangePaymentItemSum on the returned stub
    /// with that same sum in all three sum arguments.
    /// </summary>
    private void AddPaymentItem(PaymentItem paymentItem, ExternalPaymentItemAdditionalData additionalData)
    {
      var orderPaymentItemStub = _editSession.AddPaymentItem(
        paymentItem.Sum,
        additionalData,
        _operations.GetPaymentTypeById(paymentItem.PaymentType.Id),
        FrontOrder
      );

      _editSession.ChangePaymentItemSum(paymentItem.Sum, paymentItem.Sum, paymentItem.Sum, orderPaymentItemStub, FrontOrder);
    }

    /// <summary>
    /// Each id is looked up among the order's cooking items, and the group keeps the order of the
    /// input list. First throws InvalidOperationException if an id is missing or is not a cooking
    /// item, and in that case nothing is grouped.
    /// </summary>
    public IOrderEditSession MixOrderItems(IReadOnlyList<Guid> items)
    {
      var orderCookingItems = FrontOrder.Items.OfType<IOrderCookingItem>();
      var cookingOrderItemsToMix =
          items.Select(item => orderCookingItems.First(x => x.Id == item)).ToList();

      _editSession.GroupOrderCookingItems(cookingOrderItemsToMix, FrontOrder);

      return this;
    }

    /// <summary>
    /// For each split, an amount is split off the original item and the new stub is moved to the
    /// given guest. Splits are applied in list order. If a guest id is not found, First throws, but
    /// the splits already queued stay in the session.
    /// </summary>
    public IOrderEditSession SplitOrderCookingItem(Guid orderItemId, IReadOnlyList<GuestSplit> splits)
    {
      var orderItemToSplit = FrontOrder.Items.OfType<IOrderCookingItem>().First(x => x.Id == orderItemId);
      foreach ((Guid guestId, decimal amount) in splits)
      {
        var newOrderCookingItemStub = _editSession.SplitOrderCookingItem(amount, FrontOrder, orderItemToSplit);
        var guest = FrontOrder.Guests.First(x => x.Id == guestId);
        _editSession.MoveOrderItemToAnotherGuest(newOrderCookingItemStub, guest, FrontOrder);
      }
      return this;
    }

    /// <summary>
    /// Splits the amount off without moving the new part to another guest, and the returned stub is
    /// discarded.
    /// </summary>
    public IOrderEditSession SplitOrderCookingItem(IOrderCookingItemStub item, decimal amount)
    {
      _editSession.SplitOrderCookingItem(amount, FrontOrder, item);
      return this;
    }

    /// <summary>
    /// Each item is deleted on its own through the single-item method, with no reason and no
    /// write-off.
    /// </summary>
    public IOrderEditSession DeleteUnprintedOrderItems(IReadOnlyList<IOrderRootItem> notPrintedOrderItems)
    {
      foreach (var unprintedItem in notPrintedOrderItems)
      {
        DeleteUnprintedOrderItem(unprintedItem);
      }

      return this;
    }

    public IOrderEditSession DeleteUnprintedOrderItem(IOrderRootItem unprintedItem)
    {
      _editSession.DeleteOrderItem(FrontOrder, unprintedItem);
      return this;
    }

    /// <summary>
    /// The whole list is deleted in one call that shares the same comment and write-off options.
    /// The removal type is looked up once for all the items.
    /// </summary>
    public IOrderEditSession DeletePrintedOrderItems(IReadOnlyList<IOrderRootItem> printedOrderItems,
                                                     Guid deletionReasonId,
                                                     WriteoffType writeoffType,
                                                     string comment,
                                                     Guid? userToWriteoffOn)
    {
      var writeoffOptions = GetWriteoffOptions(deletionReasonId, writeoffType, userToWriteoffOn);
      _editSession.DeletePrintedOrderItems(comment, writeoffOptions, FrontOrder, printedOrderItems);

      return this;
    }

    /// <summary>
    /// Wraps the single item in a one-element list so it uses the same bulk delete as the list
    /// method.
    /// </summary>
    public IOrderEditSession DeletePrintedOrderItem(IOrderRootItem printedItem,
                                                    Guid deletionReasonId,
                                                    WriteoffType writeoffType,
                                                    string comment,
                                                    Guid? userToWriteoffOn)
    {
      var writeoffOptions = GetWriteoffOptions(deletionReasonId, writeoffType, userToWriteoffOn);

      _editSession.DeletePrintedOrderItems(comment, writeoffOptions, FrontOrder, new List<IOrderRootItem> { printedItem });

      return this;
    }

    private WriteoffOptions GetWriteoffOptions(Guid deletionReasonId, WriteoffType writeoffType, Guid? userToWriteoffOn)
    {
      // The removal type is resolved for every write-off type, including None, so an unknown
      // deletionReasonId fails in the same way for all of them.
      var removalType = _operations.GetRemovalTypeById(deletionReasonId);

      return writeoffType switch
             {
                 WriteoffType.None          => WriteoffOptions.WithoutWriteoff(removalType),
                 WriteoffType.Restaurant    => WriteoffOptions.WriteoffToCafe(removalType),
                 WriteoffType.OrderWaiter   => WriteoffOptions.WriteoffToWaiter(removalType),
                 WriteoffType.AnotherUser   => WriteoffToUser(userToWriteoffOn, removalType),
                 _ => throw new ArgumentOutOfRangeException(nameof(writeoffType), $"Write-off Type '{writeoffType}' is not supported.")
             };
    }

    /// <summary>
    /// A null user id throws ArgumentNullException instead of falling back to another write-off
    /// target. Otherwise the user is looked up by id.
    /// </summary>
    private WriteoffOptions WriteoffToUser(Guid? userToWriteoffOn, IRemovalType removalType)
    {
      if (userToWriteoffOn != null)
      {
        return WriteoffOptions.WriteoffToUser(removalType, _operations.GetUserById(userToWriteoffOn.Value));
      }
      throw new ArgumentNullException(nameof(userToWriteoffOn));
    }

    /// <summary>
    /// Serving and unserving are queued like other edits and apply only on Submit.
    /// </summary>
    public IOrderEditSession ServeOrderCookingItem(IOrderCookingItem orderCookingItem)
    {
      _editSession.ServeOrderCookingItem(orderCookingItem, FrontOrder);
      return this;
    }

    public IOrderEditSession UnserveOrderCookingItem(IOrderCookingItem orderCookingItem)
    {
      _editSession.UnserveOrderCookingItem(orderCookingItem, FrontOrder);
      return this;
    }

    /// <summary>
    /// The name is applied through MarkOrderAsTab, so setting a name also marks the order as a tab.
    /// </summary>
    public IOrderEditSession SetOrderName(string orderName)
    {
      _editSession.MarkOrderAsTab(orderName, FrontOrder);
      return this;
    }

    /// <summary>
    /// Duplicate ids are checked only against guests already on FrontOrder, not against guests
    /// added earlier in this session. The returned stub can be passed as the guest when adding
    /// items.
    /// </summary>
    public INewOrderGuestItemStub AddGuest(Guid id, string name)
    {
      if (FrontOrder.Guests.Any(x => x.Id == id))
      {
        throw new Exception($"Guest with id {id} already exists.");
      }
      return _editSession.AddOrderGuest(id, name, FrontOrder);
    }

    /// <summary>
    /// The guest's items are deleted first, and only then is the guest itself deleted.
    /// </summary>
    public IOrderEditSession DeleteGuest(IOrderGuestItem guest)
    {
      DeleteOrderItemsOfGuest(guest);
      _editSession.DeleteOrderGuest(FrontOrder, guest);
      return this;
    }

    public IOrderEditSession RenameOrderGuest(Guid id, string name)
    {
      _editSession.RenameOrderGuest(id, name, FrontOrder);
      return this;
    }

    /// <summary>
    /// Matches every root item in FrontOrder.Items by its guest's id.
    /// </summary>
    private void DeleteOrderItemsOfGuest(IOrderGuestItem guest)
    {
      foreach (var orderItem in FrontOrder.Items.Where(x => x.Guest.Id == guest.Id))
      {
        _editSession.DeleteOrderItem(FrontOrder, orderItem);
      }
    }

    /// <summary>
    /// If the order already has this waiter, matched by id, nothing is queued.
    /// </summary>
    public IOrderEditSession ChangeWaiter(IUser waiter)
    {
      if (FrontOrder.Waiter.Id != waiter.Id)
      {
        _editSession.ChangeOrderWaiter(FrontOrder, waiter);
      }
      return this;
    }

    public IOrderEditSession ChangeTables(IReadOnlyList<ITable> tables)
    {
      // Copies the list so the edit session holds its own list, independent of the caller's.
      tables = tables.ToList();

      // Table changes are sent right away in a separate edit session and do not wait for Submit.
      // They may run under credentials other than the session's own.
      var credentials = GetChangeTableCredentials();

      var editSession = _operations.CreateEditSession();
      editSession.ChangeOrderTables(FrontOrder, tables);
      _operations.EditOrder(credentials, editSession, FrontOrder.Id);
      return this;
    }

    /// <summary>
    /// The user is resolved from the session's Credentials and checked for two permissions. Having
    /// the first permission without the second returns AuthenticateGod credentials. Having both
    /// permissions, or only the second, or neither, returns the session's own Credentials.
    /// </summary>
    private ICredentials GetChangeTableCredentials()
    {
      var changeTablePermission = "F_CMP";
      var ignoreSections = "F_DOP";

      // Both permission checks are made against this user, and their results pick the credentials
      // returned below.
      var user = _operations.GetUser(Credentials);

      var canChangeTable = _operations.CheckPermission(user, changeTablePermission);
      var canIgnoreSections = _operations.CheckPermission(user, ignoreSections);

      if (canChangeTable && !canIgnoreSections)
      {
        return _operations.AuthenticateGod();
      }
      return Credentials;
    }

    public IOrderEditSession SetOrderType(IOrderType orderType)
    {
      _editSession.SetOrderType(orderType, FrontOrder);
      return this;
    }

    public IOrderEditSession AddDiscountByCardNumber(IDiscountCard discountCard)
    {
      // The card number is passed alongside the card object itself.
      _editSession.AddDiscountByCardNumber(discountCard.CardNumber, FrontOrder, discountCard);
      return this;
    }

    public IOrderEditSession PrintItems(IOrder order, IReadOnlyList<IOrderCookingItem> items)
    {
      // Joins names with "', '" so the log reads as a quoted list. For example, items A and B
      // become A', 'B, and inside the template that gives 'A', 'B'.
      var itemsString = string.Join("', '", items.Select(x => x.GetNameAndId()));
      _logger.LogInformation("Printing '{Items}'.", itemsString);

      // The list is copied before the callback captures it. Printing runs immediately in its own
      // EditOrder call for order.Id, with the given order rather than FrontOrder.
      items = items.ToList();
      _operations.EditOrder(order.Id, os => os.PrintOrderItems(order, items, Credentials));
      return this;
    }

    public IOrderEditSession PrintGuestBill(IOrder order)
    {
      // Also immediate. The bill is printed with printer selection from all printers.
      _operations.EditOrder(order.Id, os => os.PrintBillCheque(order, Credentials, PrinterSelectionMode.SelectFromAllPrinters));
      return this;
    }

    public IOrderEditSession StartProductsCooking(IReadOnlyList<IOrderCookingItem> items)
    {
      // The list is copied, then cooking starts at once through its own EditOrder call.
      items = items.ToList();
      _operations.EditOrder(FrontOrder.Id, os => os.StartProductsCooking(FrontOrder, items, Credentials));
      return this;
    }

    public IOrderEditSession StartCourseCooking(OrderItemCourse course)
    {
      // Cooking for the course starts at once rather than at Submit.
      _operations.EditOrder(FrontOrder.Id, os => os.StartCourseCooking(FrontOrder, course, Credentials));
      return this;
    }

    public IOrderEditSession CancelGuestBill()
    {
      // The bill is cancelled right away with the session's Credentials.
      _operations.EditOrder(FrontOrder.Id, os => os.CancelBill(FrontOrder, Credentials));
      return this;
    }

    /// <summary>
    /// Deletes the order immediately and returns void, so it ends a chain. Anything still queued is
    /// not sent by this call.
    /// </summary>
    public void DeleteOrder()
    {
      _operations.DeleteOrder(FrontOrder, Credentials);
    }

    public IOrderEditSession SetOrderItemComment(IOrderCookingItemStub item, string comment)
    {
      _editSession.ChangeOrderItemComment(comment, FrontOrder, item);
      return this;
    }

    public IOrderEditSession DeleteOrderItemComment(IOrderCookingItemStub item)
    {
      _editSession.DeleteOrderItemComment(FrontOrder, item);
      return this;
    }

    /// <summary>
    /// The discount is matched by its discount type id, not by the discount item's own id. Only the
    /// first match is deleted, and First throws if the order has no such discount.
    /// </summary>
    public IOrderEditSession DeleteDiscount(Guid discountId)
    {
      var discountItem = FrontOrder.Discounts.First(x => x.DiscountType.Id == discountId);
      _editSession.DeleteDiscount(discountItem, FrontOrder);
      return this;
    }

    /// <summary>
    /// The amount is set on the stub given, and the change is queued like other edits.
    /// </summary>
    public IOrderEditSession SetOrderItemAmount(IOrderCookingItemStub item, decimal amount)
    {
      _editSession.ChangeOrderCookingItemAmount(amount, item, FrontOrder);
      return this;
    }

    /// <summary>
    /// Every item of the combo is set to the combo amount, then the combo itself is. For example,
    /// amount 3 sets each item's amount to 3m and the combo's amount to 3. Each combo item is cast
    /// to IOrderCookingItem.
    /// </summary>
    public IOrderEditSession SetOrderComboAmount(Guid comboId, int amount)
    {
      var combo = FrontOrder.Combos.FirstOrDefault(x => x.Id == comboId);

      foreach (var itemId in combo.OrderRootItemsByGroups.Values)
      {
        var orderItem = FrontOrder.Items.First(x => x.Id == itemId);
        _editSession.ChangeOrderCookingItemAmount((decimal)amount, (IOrderCookingItem)orderItem, FrontOrder);
      }
      _editSession.ChangeComboAmount(amount, combo, FrontOrder);

      return this;
    }

    public IOrderEditSession SetOrderItemCourse(IOrderCookingItem item, OrderItemCourse course)
    {
      _editSession.ChangeOrderCookingItemCourse(course, item, FrontOrder);
      return this;
    }

    public IOrderEditSession SetOrderItemSize(IOrderCookingItem item, Guid sizeId)
    {
      var productSize = _operations.GetProductSizeById(sizeId);
      _editSession.ChangeOrderCookingItemSize(productSize, item, FrontOrder);
      return this;
    }

    public IOrderEditSession SetEstimatedGuestsCount(int guestsCount)
    {
      _editSession.ChangeEstimatedOrderGuestsCount(guestsCount, FrontOrder);
      return this;
    }

    /// <summary>
    /// Changes the reserve's guest count and does not pass the order.
    /// </summary>
    public IOrderEditSession SetReserveGuestsCount(int guestsCount, IReserve reserve)
    {
      _editSession.ChangeReserveGuestsCount(guestsCount, reserve);
      return this;
    }

    /// <summary>
    /// Duplicate ids are checked only against combos already on FrontOrder. A null sizeId means no
    /// size, and a new Guid is created and passed on each call.
    /// </summary>
    public INewOrderComboStub AddOrderCombo(Guid id,
                                            string name,
                                            int amount,
                                            decimal price,
                                            Guid sourceActionId,
                                            IReadOnlyDictionary<Guid, IOrderCookingItemStub> items,
                                            IOrderGuestItemStub guest,
                                            Guid? sizeId = default)
    {
      if (FrontOrder.Combos.Any(x => x.Id == id))
      {
        throw new Exception($"Combo with id {id} already exists.");
      }

      var productSize = sizeId is null ? null : _operations.GetProductSizeById(sizeId.Value);
      return _editSession.AddOrderCombo(id, name, amount, price, sourceActionId, Guid.NewGuid(), items, FrontOrder, guest, productSize);
    }

    /// <summary>
    /// Replaces the item mapping of the combo with this id and returns the updated stub.
    /// </summary>
    public INewOrderComboStub UpdateOrderComboItems(Guid id, IReadOnlyDictionary<Guid, IOrderCookingItemStub> items)
      => _editSession.UpdateOrderComboItems(id, items, FrontOrder);

    public IOrderEditSession ChangeComboAmount(int amount, IOrderComboStub combo)
    {
      _editSession.ChangeComboAmount(amount, combo, FrontOrder);
      return this;
    }

    /// <summary>
    /// First throws if no combo has this id. The combo's items are deleted one by one before the
    /// combo itself is deleted.
    /// </summary>
    public IOrderEditSession DeleteOrderCombo(Guid comboId)
    {
      var combo = FrontOrder.Combos.First(x => x.Id == comboId);

      _logger.LogInformation("Delete combo '{Name}' {Id}.", combo.Name, comboId);

      foreach (var itemId in combo.OrderRootItemsByGroups.Values)
      {
        var orderItem = FrontOrder.Items.First(x => x.Id == itemId);
        _editSession.DeleteOrderItem(FrontOrder, orderItem);
      }

      _editSession.DeleteOrderCombo(combo, FrontOrder);

      return this;
    }

    public IOrderEditSession SetOpenPrice(IOrderProductItemStub item, decimal value)
    {
      _editSession.SetOpenPrice(value, item, FrontOrder);
      return this;
    }

    public IOrderEditSession SetOrderItemMarkingCode(IOrderProductItemStub item, string markingCode)
    {
      // TryParse may rewrite markingCode through ref before it is passed on. Its result is
      // discarded, so a code that does not parse is still sent as given.
      ChestnyZnakDataMatrixParser.TryParse(ref markingCode, out _);
      _editSession.ChangeOrderItemMarkingCode(markingCode, FrontOrder, item);
      return this;
    }

    /// <summary>
    /// Adds the discount type as it is, with no sum.
    /// </summary>
    public IOrderEditSession AddDiscount(Guid discountId)
    {
      var discountType = _operations.GetDiscountTypeById(discountId);
      _logger.LogInformation("Add discount '{Name}' {Id}.", discountType.Name, discountId);
      _editSession.AddDiscount(discountType, FrontOrder);
      return this;
    }

    /// <summary>
    /// Uses the flexible-sum call, so the given sum is passed along with the discount type.
    /// </summary>
    public IOrderEditSession AddDiscount(Guid discountId, decimal sum)
    {
      var discountType = _operations.GetDiscountTypeById(discountId);
      _logger.LogInformation("Add discount '{Name}' {Id} for sum {Sum}", discountType.Name, discountId, sum);
      _editSession.AddFlexibleSumDiscount(sum, discountType, FrontOrder);
      return this;
    }

    /// <summary>
    /// Duplicate ids are checked only against items already on FrontOrder. A null sizeId adds the
    /// item without a size.
    /// </summary>
    public INewOrderCompoundItemStub AddOrderCompoundItem(Guid id,
                                                          Guid productId,
                                                          IOrderGuestItemStub guest,
                                                          Guid? sizeId,
                                                          OrderItemCourse course)
    {
      if (FrontOrder.Items.Any(x => x.Id == id))
      {
        throw new Exception($"Item with id {id} already exists.");
      }

      var product = _operations.GetProductById(productId);
      var productSize = sizeId is null ? null : _operations.GetProductSizeById(sizeId.Value);

      return _editSession.AddOrderCompoundItem(id, product, FrontOrder, guest, productSize, course);
    }

    /// <summary>
    /// Unlike item adds, this method makes no duplicate-id check before adding the component.
    /// </summary>
    public INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid id,
                                                                  Guid productId,
                                                                  IOrderCompoundItemStub compoundItem)
    {
      var componentProduct = _operations.GetProductById(productId);
      return _editSession.AddPrimaryComponent(id, componentProduct, FrontOrder, compoundItem);
    }

    /// <summary>
    /// Same duplicate check and size handling as AddOrderCompoundItem, but it also takes an amount.
    /// </summary>
    public INewOrderProductItemStub AddOrderProductItem(Guid id,
                                                        decimal amount,
                                                        Guid productId,
                                                        IOrderGuestItemStub guest,
                                                        Guid? sizeId,
                                                        OrderItemCourse course)
    {
      if (FrontOrder.Items.Any(x => x.Id == id))
      {
        throw new Exception($"Item with id {id} already exists.");
      }

      var product = _operations.GetProductById(productId);
      var productSize = sizeId is null ? null : _operations.GetProductSizeById(sizeId.Value);

      return _editSession.AddOrderProductItem(id, amount, product, FrontOrder, guest, productSize, course);
    }

    /// <summary>
    /// A modifier whose product is in the splittable lists goes on the primary component. Any other
    /// modifier goes on the compound item itself.
    /// </summary>
    public void AddModifier(IOrderCompoundItemStub orderItem, IOrderCompoundItemComponentStub component,
      (IReadOnlyList<IChildModifier> childModifiers, IReadOnlyList<ISimpleModifier> simpleModifiers) splittableModifiers, OrderModifier modifier)
    {
      _logger.LogInformation("Add modifier '{Name}' {Id}.", modifier.Product.Name, modifier.Id);
      if (IsSplittableModifier(modifier.Product.Id, splittableModifiers))
      {
        AddOrderModifierItem(modifier.Id, modifier.Amount, modifier.Product.Id, modifier.ModifierGroupFixedId, component);
      }
      else
      {
        AddOrderModifierItem(modifier.Id, modifier.Amount, modifier.Product.Id, modifier.ModifierGroupFixedId, orderItem);
      }
    }

    /// <summary>
    /// Product items have no components, so the modifier always goes on the item.
    /// </summary>
    public void AddModifier(IOrderProductItemStub productItem, OrderModifier modifier)
    {
      _logger.LogInformation("Adding modifier '{Name}' amount '{Amount}'", modifier.Product.Name, modifier.Amount);
      AddOrderModifierItem(modifier.Id, modifier.Amount, modifier.Product.Id, modifier.ModifierGroupFixedId, productItem);
    }

    /// <summary>
    /// True when the product id appears in either list. Simple modifiers are checked first, then
    /// child modifiers.
    /// </summary>
    private static bool IsSplittableModifier(Guid productId, (IReadOnlyList<IChildModifier> childModifiers, IReadOnlyList<ISimpleModifier> simpleModifiers) splittableModifiers)
      => splittableModifiers.simpleModifiers.Any(x => x.Product.Id == productId)
      || splittableModifiers.childModifiers.Any(x => x.Product.Id == productId);

    /// <summary>
    /// A group is looked up only when groupId is neither null nor Guid.Empty. Otherwise the
    /// modifier is added with a null group. The same rule holds for the two overloads below.
    /// </summary>
    public INewOrderModifierItemStub AddOrderModifierItem(Guid id,
                                                          int amount,
                                                          Guid productId,
                                                          Guid? groupId,
                                                          IOrderCompoundItemComponentStub item)
    {
      var modifier = _operations.GetProductById(productId);
      var group = groupId != null && groupId != Guid.Empty ? _operations.GetProductGroupById(groupId.Value) : null;

      return _editSession.AddOrderModifierItem(id, amount, modifier, group, FrontOrder, item);
    }

    public INewOrderModifierItemStub AddOrderModifierItem(Guid id,
                                                          int amount,
                                                          Guid productId,
                                                          Guid? groupId,
                                                          IOrderProductItemStub item)
    {
      var modifier = _operations.GetProductById(productId);
      var group = groupId != null && groupId != Guid.Empty ? _operations.GetProductGroupById(groupId.Value) : null;

      return _editSession.AddOrderModifierItem(id, amount, modifier, group, FrontOrder, item);
    }

    public INewOrderModifierItemStub AddOrderModifierItem(Guid id,
                                                          int  amount,
                                                          Guid productId,
                                                          Guid? groupId,
                                                          IOrderCompoundItemStub item)
    {
      var modifier = _operations.GetProductById(productId);
      var group = groupId is not null && groupId != Guid.Empty ? _operations.GetProductGroupById(groupId.Value) : null;
      return _editSession.AddOrderModifierItem(id, amount, modifier, group, FrontOrder, item);
    }

    /// <summary>
    /// An amount change is queued only when the new amount differs from the current one. For
    /// amount-independent modifiers the current amount is the modifier's own Amount. For the others
    /// it is computed as the modifier amount divided by the parent amount.
    /// </summary>
    public void ChangeModifierAmount(IOrderModifierItem modifier, int newAmount, IOrderCookingItem orderItem)
    {
      // Order items that are neither product nor compound items queue nothing.
      if (orderItem is IOrderProductItem product)
      {
        // Amount-independent modifiers are compared with their own Amount.
        if (modifier.AmountIndependentOfParentAmount)
        {
          if (newAmount != modifier.Amount)
          {
            ChangeOrderModifierItemAmount(newAmount, product, modifier);
          }
        }
        else
        {
          // For example, with modifier Amount 4 and product Amount 2 this gives 2.
          var newPerParentItemAmount = modifier.Amount / product.Amount;
          if (newAmount != newPerParentItemAmount)
          {
            ChangeOrderModifierItemAmount(newAmount, product, modifier);
          }
        }
      }
      else if (orderItem is IOrderCompoundItem compound)
      {
        if (modifier.AmountIndependentOfParentAmount)
        {
          if (newAmount != modifier.Amount)
          {
            // For amount-independent modifiers, the target is chosen by whether the modifier is
            // already listed on the primary component.
            if (compound.PrimaryComponent.Modifiers.Any(x => x.Id == modifier.Id))
              ChangeOrderModifierItemAmount(newAmount, compound.PrimaryComponent, modifier);
            else
              ChangeOrderModifierItemAmount(newAmount, compound, modifier);
          }
        }
        else if (newAmount != modifier.Amount / compound.Amount)
        {
          // For modifiers that depend on the parent amount, the target is chosen by the splittable
          // modifier list of the primary component's product instead.
          if (IsSplittableModifier(modifier.Product.Id, _operations.GetSplittableModifiers(compound.PrimaryComponent.Product)))
          {
            ChangeOrderModifierItemAmount(newAmount, compound.PrimaryComponent, modifier);
          }
          else
          {
            ChangeOrderModifierItemAmount(newAmount, compound, modifier);
          }
        }
      }
    }

    /// <summary>
    /// These three overloads return the concrete OrderEditSession, so they chain with members that
    /// are not on IOrderEditSession.
    /// </summary>
    public OrderEditSession ChangeOrderModifierItemAmount(int amount, IOrderProductItem product, IOrderModifierItem modifier)
    {
      _editSession.ChangeOrderModifierItemAmount(amount, FrontOrder, product, modifier);
      return this;
    }

    public OrderEditSession ChangeOrderModifierItemAmount(int amount, IOrderCompoundItem compound, IOrderModifierItem modifier)
    {
      _editSession.ChangeOrderModifierItemAmount(amount, FrontOrder, compound, modifier);
      return this;
    }

    public OrderEditSession ChangeOrderModifierItemAmount(int amount, IOrderCompoundItemComponent component, IOrderModifierItem modifier)
    {
      _editSession.ChangeOrderModifierItemAmount(amount, FrontOrder, component, modifier);
      return this;
    }

    /// <summary>
    /// On a compound item, the modifier is deleted from the primary component when it is splittable
    /// for that product, and from the compound otherwise. Order items that are neither compound nor
    /// product items are left alone.
    /// </summary>
    public void DeleteModifier(IOrderModifierItem modifier, IOrderCookingItem orderItem)
    {
      _logger.LogInformation("Delete modifier '{Name}' {Id} from order item {ItemId}..", modifier.Product.Name, modifier.Id, orderItem.Id);
      if (orderItem is IOrderCompoundItem compound)
      {
        if (IsSplittableModifier(modifier.Product.Id, _operations.GetSplittableModifiers(compound.PrimaryComponent.Product)))
        {
          DeleteOrderModifierItem(compound.PrimaryComponent, modifier);
        }
        else
        {
          DeleteOrderModifierItem(compound, modifier);
        }
      }
      else if (orderItem is IOrderProductItem product)
      {
        DeleteOrderModifierItem(product, modifier);
      }
    }

    public OrderEditSession DeleteOrderModifierItem(IOrderProductItem product, IOrderModifierItem modifier)
    {
      _editSession.DeleteOrderModifierItem(FrontOrder, product, modifier);
      return this;
    }

    public OrderEditSession DeleteOrderModifierItem(IOrderCompoundItem compound, IOrderModifierItem modifier)
    {
      _editSession.DeleteOrderModifierItem(FrontOrder, compound, modifier);
      return this;
    }

    public OrderEditSession DeleteOrderModifierItem(IOrderCompoundItemComponent component, IOrderModifierItem modifier)
    {
      _editSession.DeleteOrderModifierItem(FrontOrder, component, modifier);
      return this;
    }

    /// <summary>
    /// Moves the item's stub to the destination guest, and the move is queued until Submit.
    /// </summary>
    public OrderEditSession MoveOrderItemToAnotherGuest(IOrderRootItemStub item, IOrderGuestItemStub destinationGuest)
    {
      _editSession.MoveOrderItemToAnotherGuest(item, destinationGuest, FrontOrder);
      return this;
    }

    /// <summary>
    /// Each service is stopped immediately, with credentials fetched from AuthenticateGod once per
    /// service. PluginOrder is refreshed once after all of them, not after each one. If one stop
    /// throws, the refresh is skipped.
    /// </summary>
    public void StopServices(IReadOnlyList<IOrderServiceItem> services)
    {
      foreach (var service in services)
      {
        _operations.StopService(FrontOrder, service, _operations.AuthenticateGod());
      }
      PluginOrder.ForceUpdate(_operations);
    }

    /// <summary>
    /// Replaces the whole order comment with the given text.
    /// </summary>
    public IOrderEditSession ChangeComment(string comment)
    {
      _editSession.ChangeOrderComment(comment, FrontOrder);

      return this;
    }
  }
}
