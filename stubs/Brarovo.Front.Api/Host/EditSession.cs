// Stands in for the front's plug-in API: the in-memory host's edit session; SubmitChanges applies its edits.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Host
{
    /// <summary>One edit of one order. <see cref="Create"/> is set when the edit makes a new order.</summary>
    public sealed class EditAction
    {
        public EditAction(IOrderStub order, Action<Order> apply, Func<Order> create = null)
        {
            Order = order;
            Apply = apply;
            Create = create;
        }

        public IOrderStub Order { get; set; }
        public Action<Order> Apply { get; }
        public Func<Order> Create { get; }
    }

    public partial class EditSession : IEditSession
    {
        private readonly InMemoryHost _host;

        public EditSession(InMemoryHost host) => _host = host;

        /// <summary>The edits in the order they were made (non-public: callers read it by reflection).</summary>
        private List<EditAction> Actions { get; } = new List<EditAction>();

        internal IReadOnlyList<EditAction> Edits => Actions;

        internal void Add(IOrderStub order, Action<Order> apply) => Actions.Add(new EditAction(order, apply));

        public INewOrderStub CreateOrder(ITable table, IOrderType orderType = null)
        {
            var stub = new NewEntityStub();
            Actions.Add(new EditAction(stub, _ => { }, () => new Order
            {
                Id = stub.Id,
                Number = _host.NextOrderNumber(),
                Status = OrderStatus.New,
                OpenTime = DateTime.Now,
                OrderType = orderType ?? _host.OrderTypes.FirstOrDefault(),
                TableList = table == null ? new List<ITable>() : new List<ITable> { table }
            }));
            return stub;
        }

        public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var stub = new NewEntityStub();
            Add(order, o => o.GuestList.Add(new Guest { Id = stub.Id, Name = name }));
            return stub;
        }

        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest = null)
        {
            var stub = new NewEntityStub();
            Add(order, o => o.ItemList.Add(new ProductItem
            {
                Id = stub.Id,
                GuestId = guest?.Id ?? o.FirstGuest().Id,
                Product = product,
                Amount = amount,
                Price = product.Price
            }));
            return stub;
        }

        public void ChangeOrderItemAmount(decimal amount, IOrderProductItemStub item, IOrderStub order) =>
            Add(order, o => Item(o, item).Amount = amount);

        public void ChangeOrderItemComment(string comment, IOrderProductItemStub item, IOrderStub order) =>
            Add(order, o => Item(o, item).Comment = comment == null ? null : new OrderItemComment(comment));

        public void DeleteOrderItem(IOrderItemStub item, IOrderStub order) =>
            Add(order, o => o.ItemList.Remove(Item(o, item)));

        public IPaymentItemStub AddPaymentItem(decimal sum, IPaymentType paymentType, IOrderStub order)
        {
            var stub = new NewEntityStub();
            Add(order, o => o.PaymentList.Add(new PaymentItem { Id = stub.Id, Sum = sum, Type = paymentType, IsExternal = paymentType.Kind == PaymentTypeKind.External }));
            return stub;
        }

        public IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, string chequeAdditionalInfo, IPaymentType paymentType, IOrderStub order)
        {
            var stub = new NewEntityStub();
            Add(order, o => o.PaymentList.Add(new PaymentItem
            {
                Id = stub.Id,
                Sum = sum,
                Type = paymentType,
                IsExternal = true,
                Status = isProcessed ? PaymentStatus.Processed : PaymentStatus.New,
                CustomData = additionalData?.CustomData
            }));
            return stub;
        }

        public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order) =>
            Add(order, o => o.PaymentList.Remove(Payment(o, paymentItem)));

        public void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order) =>
            Add(order, o =>
            {
                var payment = Payment(o, paymentItem);
                if (!payment.IsExternal) throw new InvalidOperationException($"Payment {payment.Id} is not external");
                o.PaymentList.Remove(payment);
            });

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrderStub order) =>
            Add(order, o =>
            {
                var payment = Payment(o, paymentItem);
                payment.Sum = sum;
                payment.MinSum = minSum;
                payment.MaxSum = maxSum;
            });

        public void ChangePaymentItemCustomData(string customData, IPaymentItemStub paymentItem, IOrderStub order) =>
            Add(order, o => Payment(o, paymentItem).CustomData = customData);

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
            Add(order, o => o.ExternalData[key] = (value, isPublic));

        public void DeleteOrderExternalData(string key, IOrderStub order) =>
            Add(order, o => o.ExternalData.Remove(key));

        public void AddClientToOrder(IClientStub client, IOrderStub order) =>
            Add(order, o =>
            {
                if (o.ClientList.All(c => c.Id != client.Id)) o.ClientList.Add(_host.GetClient(client.Id));
            });

        public void RemoveOrderClient(IClientStub client, IOrderStub order) =>
            Add(order, o => o.ClientList.RemoveAll(c => c.Id == client.Id));

        /// <summary>Front-only edit: the cashier's bill, close and delete.</summary>
        internal void ChangeOrderStatus(OrderStatus status, IOrderStub order) =>
            Add(order, o =>
            {
                o.Status = status;
                if (status == OrderStatus.Closed || status == OrderStatus.Deleted) o.CloseTime = DateTime.Now;
            });

        internal void ChangePaymentItemStatus(PaymentStatus status, IPaymentItemStub paymentItem, IOrderStub order) =>
            Add(order, o => Payment(o, paymentItem).Status = status);

        private static ProductItem Item(Order order, IOrderItemStub item) =>
            (ProductItem)order.ItemList.FirstOrDefault(i => i.Id == item.Id)
            ?? throw new Exceptions.EntityNotFoundException($"Item {item.Id} is not in order {order.Number}");

        private static PaymentItem Payment(Order order, IPaymentItemStub payment) =>
            (PaymentItem)order.PaymentList.FirstOrDefault(p => p.Id == payment.Id)
            ?? throw new Exceptions.EntityNotFoundException($"Payment {payment.Id} is not in order {order.Number}");
    }

    public partial class SubmittedEntities : ISubmittedEntities
    {
        private readonly InMemoryHost _host;
        private readonly IReadOnlyList<Order> _orders;

        public SubmittedEntities(InMemoryHost host, IReadOnlyList<Order> orders)
        {
            _host = host;
            _orders = orders;
        }

        public IOrder Get(IOrderStub order) => _orders.FirstOrDefault(o => o.Id == order.Id) ?? _host.Operations.GetOrderById(order.Id);
        public IOrderGuestItem Get(IOrderGuestItemStub guest) => _orders.SelectMany(o => o.GuestList).FirstOrDefault(g => g.Id == guest.Id);
        public IOrderProductItem Get(IOrderProductItemStub item) => _orders.SelectMany(o => o.ItemList).OfType<IOrderProductItem>().FirstOrDefault(i => i.Id == item.Id);
        public IPaymentItem Get(IPaymentItemStub paymentItem) => _orders.SelectMany(o => o.PaymentList).FirstOrDefault(p => p.Id == paymentItem.Id);
        public IClient Get(IClientStub client) => _host.GetClient(client.Id);
    }
}
