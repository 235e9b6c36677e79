// Stands in for the front's plug-in API: edit sessions, whose edits the front applies on SubmitChanges.
using System;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Editors.Stubs
{
    // A stub names an entity in an edit session: an existing one (the entity itself) or one the session creates.
    public interface IEntityStub { Guid Id { get; } }
    public interface IOrderStub : IEntityStub { }
    public interface IOrderGuestItemStub : IEntityStub { }
    public interface IOrderItemStub : IEntityStub { }
    public interface IOrderProductItemStub : IOrderCookingItemStub { }
    public interface IPaymentItemStub : IEntityStub { }
    public interface IClientStub : IEntityStub { }
}

namespace Brarovo.Front.Api.Editors
{
    /// <summary>Collects edits; nothing changes until <see cref="IOperationService.SubmitChanges(IEditSession, Data.Security.ICredentials)"/>.</summary>
    public partial interface IEditSession
    {
        INewOrderStub CreateOrder(ITable table, IOrderType orderType = null);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest = null);
        void ChangeOrderItemAmount(decimal amount, IOrderProductItemStub item, IOrderStub order);
        void ChangeOrderItemComment(string comment, IOrderProductItemStub item, IOrderStub order);
        void DeleteOrderItem(IOrderItemStub item, IOrderStub order);

        IPaymentItemStub AddPaymentItem(decimal sum, IPaymentType paymentType, IOrderStub order);
        IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, ExternalPaymentItemAdditionalData additionalData, string chequeAdditionalInfo, IPaymentType paymentType, IOrderStub order);
        void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
        void DeleteExternalPaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
        /// <summary>Sets the sum and the range the cashier may change it within.</summary>
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrderStub order);
        void ChangePaymentItemCustomData(string customData, IPaymentItemStub paymentItem, IOrderStub order);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
        void DeleteOrderExternalData(string key, IOrderStub order);

        void AddClientToOrder(IClientStub client, IOrderStub order);
        void RemoveOrderClient(IClientStub client, IOrderStub order);
    }

    /// <summary>The entities as saved by a submit, found by the stubs the session used.</summary>
    public partial interface ISubmittedEntities
    {
        IOrder Get(IOrderStub order);
        IOrderGuestItem Get(IOrderGuestItemStub guest);
        IOrderProductItem Get(IOrderProductItemStub item);
        IPaymentItem Get(IPaymentItemStub paymentItem);
        IClient Get(IClientStub client);
    }
}
