/*
 * Records for a terminal's food pairing setup, where each pairing links trigger products to the
 * products suggested alongside them.
 */
using System;
using System.Collections.Generic;

namespace WaiterCloudClient.Models
{
    public record CategoryDto(Guid Id, string Name);
    
    public record FoodPairingDto(Guid Id, IReadOnlyList<ProductDto> TriggerProducts, IReadOnlyList<ProductDto> SuggestedProducts);

    public record FoodPairingsConfigurationDto(Guid TerminalId, string TerminalName, Guid DepartmentId, string CompanyName, IReadOnlyList<FoodPairingDto> FoodPairings);
}
