using System.Collections.Generic;
using System.Threading.Tasks;
using Waiter.Shared.Network.DTO.FoodPairings;

namespace FoodPairings.Services
{
    public interface IFoodPairingsService
    {
        Task<IReadOnlyList<FoodPairingDto>> GetFoodPairings();

        Task<FoodPairingDto> CreateFoodPairing(FoodPairingRequestDto requestDto);

        /// <returns>false when no pairing has this id.</returns>
        Task<bool> UpdateFoodPairing(Guid id, FoodPairingRequestDto requestDto);

        /// <returns>false when no pairing has this id.</returns>
        Task<bool> DeleteFoodPairing(Guid id);
    }
}

// 009's menu provider imports this namespace without using a type of it (a namespace exists by its types).
namespace FoodPairings.Extensions { internal static class NamespaceAnchor { } }
