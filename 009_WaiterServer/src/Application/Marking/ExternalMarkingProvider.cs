/*
 * Handles product marking codes through external operations run by the operation service: it
 * checks whether a product is marked, reads and stores an order item's code, and verifies a code.
 * Codes pass through the data-matrix parser before they are stored or verified, and verification
 * exchanges JSON strings.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using System;
using System.Text.Json;
using Waiter.Shared.Marking;
using WaiterServer.Application.Extensions;
using WaiterServer.Infrastructure.ExternalOperations.MarkingOperations;

namespace WaiterServer.Application.Marking
{
    public partial class ExternalMarkingProvider : IMarkingProvider
    {
        public ExternalMarkingProvider(IOperationService operationService)
        {
            _operationService = operationService;
        }

        public bool VerifyMarkingCodeEnabled => true;

        public bool IsMarked(IProduct product) =>
            new IsProductMarkedOperation().Execute(product.Id, _operationService);

        public string? GetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem) =>
            new GetOrderItemMarkingCodeOperation().Execute((order.Id, orderItem.Id), _operationService);

        /// <summary>
        /// A null or empty reqId is rejected before anything runs; VerifyMarkingCode returns such
        /// an id on success.
        /// </summary>
        public void SetOrderItemMarkingCode(IOrder order, IOrderProductItem orderItem, string markingCode, string reqId)
        {
            if (string.IsNullOrEmpty(reqId))
                throw new ArgumentNullException(nameof(reqId));

            // The parse outcome is discarded, and markingCode is passed by ref, so whatever it
            // holds afterwards is what gets stored.
            ChestnyZnakDataMatrixParser.TryParse(ref markingCode, out _);

            new SetOrderItemMarkingCodeOperation()
                    .Execute((order.Id, orderItem.Id, markingCode, reqId), _operationService);
        }

        public string? VerifyMarkingCode(Guid productId, string markingCode)
        {
            ChestnyZnakDataMatrixParser.TryParse(ref markingCode, out var _);

            // The anonymous object serializes with the property names productId and markingCode as
            // written.
            var input = JsonSerializer.Serialize(new { productId, markingCode });
            // A null result throws FailedToVerifyMarkingCodeException, and a non-null result must
            // be JSON shaped like MarkingVerificationResponse.
            var result = new VerifyMarkingCodeOperation()
                .Execute(input, _operationService)
                ?? throw new FailedToVerifyMarkingCodeException();

            var response = JsonSerializer.Deserialize<MarkingVerificationResponse>(result);

            // Only status IsAllowed (0) yields the ReqId; any other status, or a null
            // deserialization, returns null.
            return response?.CodeCheckStatus == MarkingVerificationStatus.IsAllowed
                   ? response.ReqId
                   : null;
        }

        private record MarkingVerificationResponse(string ReqId, MarkingVerificationStatus CodeCheckStatus);

        private enum MarkingVerificationStatus
        {
            IsAllowed = 0
        }
    }

    public class FailedToVerifyMarkingCodeException : Exception
    {
        public FailedToVerifyMarkingCodeException() : base("Failed to verify marking code")
        {
        }
    }
}
