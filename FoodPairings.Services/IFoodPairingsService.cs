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
