/*
 * Handles marking codes through order data itself. The marked flag comes from the product's
 * nomenclature code and the stored code from the order item, while setting a code goes through an
 * order editor. Code verification is not supported.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using System;
using WaiterServer.Application.Extensions;
using WaiterServer.Application.Orders;
using WaiterServer.Infrastructure.Orders;

namespace WaiterServer.Application.Marking
{
    public partial class IikoMarkingProvider : IMarkingProvider
    {
        private readonly IOrderEditorFactory _orderEditorFactory;
        private readonly IOrderRepository _orderRepository;
        private readonly IOperationService _operationService;

        public IikoMarkingProvider(
            IOrderEditorFactory orderEditorFactory,
            IOrderRepository orderRepository,
            IOperationService operationService)
        {
            _orderEditorFactory = orderEditorFactory;
            _orderRepository = orderRepository;
            _operationService = operationService;
        }

        public bool VerifyMarkingCodeEnabled => false;

        /// <summary>
        /// A product without a nomenclature code counts as not marked.
        /// </summary>
        public bool IsMarked(IProduct product) =>
            product.OuterEconomicActivityNomenclatureCode?.IsMarked ?? false;

        public string? GetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem) =>
            orderItem.CommodityMark;

        /// <summary>
        /// reqId is ignored. The order is reloaded from the repository and edited with credentials
        /// from AuthenticateGod, so the edit does not depend on the caller's credentials.
        /// </summary>
        public void SetOrderItemMarkingCode(
            IOrder order,
            IOrderProductItem orderItem,
            string? markingCode,
            string reqId)
        {
            var pluginOrder = _orderRepository.Get(order.Id);
            _orderEditorFactory
                .Create(pluginOrder, _operationService.AuthenticateGod())
                .SetOrderItemMarkingCode(orderItem, markingCode);
        }

        public string? VerifyMarkingCode(Guid productId, string markingCode)
        {
            // This matches VerifyMarkingCodeEnabled being false: any call throws
            // NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
