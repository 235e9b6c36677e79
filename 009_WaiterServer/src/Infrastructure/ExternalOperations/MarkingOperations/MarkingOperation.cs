/*
 * Fixes ServiceName to MarkingOperations and seals it, so subclasses choose only OperationName.
 */
namespace WaiterServer.Infrastructure.ExternalOperations.MarkingOperations {
    public abstract class MarkingOperation<TRequest, TResponse> : ExternalOperation<TRequest, TResponse> {
        public sealed override string ServiceName => "MarkingOperations";
    }
}
