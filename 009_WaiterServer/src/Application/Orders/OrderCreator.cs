/*
 * Builds a new order inside one edit session and submits it with the caller's credentials,
 * starting either from a set of tables or from an activated reserve. Both public entry points open
 * the session, obtain a new-order stub, and pass it to the private CreateOrder. That method adds
 * one guest per changed guest entry and, when coperto is enabled, one coperto product per guest.
 * It then puts the default dish on the first guest and sets the estimated guest count and order
 * type. Nothing reaches the front until SubmitChanges runs, and the submitted change set is
 * indexed by the same stub to wrap the created order as a PluginOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using WaiterServer.Application.LoyaltySystems;
using WaiterServer.Application.Orders;
using Waiter.Shared.Dto;
using WaiterServer.Application.Sections;
using WaiterServer.Infrastructure.Coperto;
using WaiterServer.Infrastructure.Logging;
using WaiterServer.Domain.Models;
using Waiter.Shared.Domain;

namespace WaiterServer.Application.Orders
{
    [Transient(typeof(IOrderCreator))]
    public class OrderCreator : IOrderCreator
    {
        private const int _defaultCopertoAmount = 1;

        private readonly ILoyaltySystem _loyaltySystem;
        private readonly IOrderEditor _orderEditor;
        private readonly IOperationService _operations;
        private readonly IDefaultDish _defaultDish;
        private readonly ICopertoService _copertoService;
        private readonly ISectionsHandler _sectionsHandler;

        private readonly ILogger<OrderCreator> _logger = LogHost.GetLogger<OrderCreator>();

        public OrderCreator(
            ILoyaltySystem loyaltySystem,
            IOrderEditor orderEditor,
            IOperationService operations,
            IDefaultDish defaultDish,
            ICopertoService copertoService,
            ISectionsHandler sectionsHandler)
        {
            _loyaltySystem = loyaltySystem;
            _orderEditor = orderEditor;
            _operations = operations;
            _defaultDish = defaultDish;
            _copertoService = copertoService;
            _sectionsHandler = sectionsHandler;
        }

        public PluginOrder CreateOrder(SaveOrderDto dto, ICredentials credentials)
        {
            IEditSession session = _operations.CreateEditSession();
            // Every table id in dto.Original.Tables is resolved to a table object through the
            // operation service before the stub is created.
            INewOrderStub orderStub = session.CreateOrder(dto.Original.Tables.Select(x => _operations.GetTableById(x.Id)).ToList(), null);

            CreateOrder(orderStub, dto, session);

            // The stub is only a placeholder inside the session, so the real order is read from
            // the submitted result by that stub.
            return new PluginOrder(_operations.SubmitChanges(credentials, session).Get(orderStub));
        }

        public PluginOrder CreateOrderFromReserve(IReserve reserve, SaveOrderDto dto, ICredentials credentials)
        {
            IEditSession session = _operations.CreateEditSession();
            // Activating the reserve yields the stub in place of a table-based one; the remaining
            // setup is shared with the table path.
            INewOrderStub orderStub = session.ActivateReserve(reserve);

            CreateOrder(orderStub, dto, session);

            var order = new PluginOrder(_operations.SubmitChanges(credentials, session).Get(orderStub));
            // Runs after submission because LinkClient takes the submitted order, not the stub.
            _orderEditor.LinkClient(order, reserve.Client.Id, credentials);

            return order;
        }

        private void CreateOrder(INewOrderStub orderStub, SaveOrderDto dto, IEditSession session)
        {
            // The origin name is set on the stub within the same uncommitted session, before
            // guests and items are added.
            session.ChangeOrderOriginName("WaiterServer", orderStub);

            var guests = new List<INewOrderGuestItemStub>();
            // Guests are added in dto.Changed.Guests order, and index i also selects the i-th
            // expanded coperto product id, so guests and coperto products are paired by position.
            for (int i = 0; i < dto.Changed.Guests.Count; i++)
            {
                INewOrderGuestItemStub guestStub = session.AddOrderGuest(dto.Changed.Guests[i].Name, orderStub);

                if (_copertoService.CopertoEnabled)
                {
                    // Each saved product is repeated Amount times, e.g. product A with amount 2
                    // and B with amount 1 give [A, A, B], which pairs with a three-guest order as
                    // A, A, B.
                    var productIds = CreateProductIdsFromSavedProducts(dto);

                    if (productIds.Any())
                    {
                        // A non-empty expanded list whose length differs from the guest count
                        // aborts the whole creation before SubmitChanges, so nothing is sent.
                        if (productIds.Count != dto.Changed.Guests.Count)
                        {
                            throw new InvalidOperationException("Guest count must be equal coperto count");
                        }

                        IProduct coperto = _operations.GetProductById(productIds[i]);

                        session.AddOrderProductItem(1, coperto, orderStub,
                            guestStub, course: Brarovo.Front.Api.Data.Orders.OrderItemCourse.MainCourse);
                    }
                    else
                    {
                        // With no saved products, the coperto is taken from the section of the
                        // order's first table; if that section has no mapped product, the guest
                        // gets no coperto.
                        IProduct copertoAsProduct = GetCopertoAsProduct(dto);
                        if (copertoAsProduct != null)
                        {
                            session.AddOrderProductItem(1, copertoAsProduct, orderStub,
                                guestStub, course: Brarovo.Front.Api.Data.Orders.OrderItemCourse.MainCourse);
                        }
                    }
                }

                guests.Add(guestStub);
            }

            // The default dish goes to the first guest only; First throws
            // InvalidOperationException when dto.Changed.Guests was empty.
            if (_defaultDish.HasDefaultDish)
            {
                var guestStub = guests.First();
                var product = _operations.GetProductById(_defaultDish.DefaultDishProduct.ProductId);

                session.AddOrderProductItem(
                    _defaultDish.DefaultDishProduct.Amount, product, orderStub, guestStub,
                    course: Brarovo.Front.Api.Data.Orders.OrderItemCourse.MainCourse);
            }

            // Zero is treated as not set, so the stub keeps its own estimated guest count.
            if (dto.Original.EstimatedGuestsCount != 0)
            {
                session.ChangeEstimatedOrderGuestsCount(dto.Original.EstimatedGuestsCount, orderStub);
            }

            // Applied only when the DTO carries an order type; the type is resolved by its id
            // through the operation service.
            if (dto.Original.OrderType != null)
            {
                session.SetOrderType(_operations.TryGetOrderTypeById(dto.Original.OrderType.Id), orderStub);
            }
        }

        private IReadOnlyList<Guid> CreateProductIdsFromSavedProducts(SaveOrderDto dto)
        {
            var productIds = new List<Guid>();
            foreach (SavedOrderProduct savedOrderProduct in dto.Changed.Products)
            {
                // The count of repetitions is the product's Amount, so an amount of zero or less
                // contributes no entries.
                for (int j = 0; j < savedOrderProduct.Amount; j++)
                {
                    productIds.Add(savedOrderProduct.ProductId);
                }
            }
            return productIds;
        }

        private IProduct GetCopertoAsProduct(SaveOrderDto dto)
        {
            // Finds the first available section that holds the order's first table; currentSection
            // stays null when no section holds it, and the lookup below then runs with a null
            // section id.
            Section currentSection =
                _sectionsHandler
                    .AvailableSections
                    .Find(x => x.Tables.Any(table => table.Id == dto.Original.Tables[0].Id));

            var productId =
                _copertoService
                    .Config
                    .SectionIdsToProductIds
                    .FirstOrDefault(x => x.SectionId == currentSection?.Id)
                    ?.ProductId ?? Guid.Empty;

            // Guid.Empty marks that no mapping was found, either because no entry matched the
            // section or because the matched entry holds that value, and both cases give null.
            if (productId == Guid.Empty)
                return null;

            return _operations.GetProductById(productId);
        }
    }
}
