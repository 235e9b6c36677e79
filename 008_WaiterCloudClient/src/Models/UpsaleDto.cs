using System;

namespace WaiterCloudClient.Models
{
    public record ProductDto(Guid Id, string Name);

    /// <summary>
    /// A suggested product that a waiter added to an order after its trigger product.
    /// </summary>
    public record UpsaleDto(Guid TerminalId, Guid OrderId, ProductDto TriggerProduct, ProductDto SuggestedProduct);
}
