/*
 * Stores the food pairings as a JSON list in one file and loads the whole file on every read and
 * change. All access goes through one lock, and each change is a load, modify and save under that
 * lock. As a result, concurrent changes through this instance cannot lose each other's writes.
 * Results come back as completed tasks; the work itself is synchronous.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Waiter.Shared.Network.DTO.FoodPairings;

namespace FoodPairings.Services
{
    /// <summary>
    /// Keeps the food pairings in foodPairings.json in the plug-in's data storage directory.
    /// </summary>
    public class FoodPairingsService : IFoodPairingsService
    {
        private readonly string _filePath;
        private readonly object _sync = new object();

        public FoodPairingsService(string dataStorageDirectory)
        {
            _filePath = Path.Combine(dataStorageDirectory, "foodPairings.json");
        }

        public Task<IReadOnlyList<FoodPairingDto>> GetFoodPairings()
        {
            lock (_sync)
                return Task.FromResult<IReadOnlyList<FoodPairingDto>>(JsonFile.Load<List<FoodPairingDto>>(_filePath));
        }

        public Task<FoodPairingDto> CreateFoodPairing(FoodPairingRequestDto requestDto)
        {
            // The id is made here, so a caller cannot choose it; the returned object is the same
            // one added to the saved list.
            var foodPairing = new FoodPairingDto { Id = Guid.NewGuid() };
            Change(foodPairings => foodPairings.Add(Fill(foodPairing, requestDto)));
            return Task.FromResult(foodPairing);
        }

        public Task<bool> UpdateFoodPairing(Guid id, FoodPairingRequestDto requestDto)
        {
            return Task.FromResult(Change(foodPairings =>
            {
                var foodPairing = foodPairings.FirstOrDefault(x => x.Id == id);
                // Fill returns its non-null argument, so the result depends only on finding the
                // id: an unknown id gives false and the file is not rewritten.
                return foodPairing != null && Fill(foodPairing, requestDto) != null;
            }));
        }

        public Task<bool> DeleteFoodPairing(Guid id)
        {
            // Removes every pairing with this id; the file is saved only when at least one was
            // removed.
            return Task.FromResult(Change(foodPairings => foodPairings.RemoveAll(x => x.Id == id) > 0));
        }

        private static FoodPairingDto Fill(FoodPairingDto foodPairing, FoodPairingRequestDto requestDto)
        {
            // ToList copies the request's lists, so later changes to the request do not reach the
            // stored pairing.
            foodPairing.TriggerProducts = requestDto.TriggerProducts.ToList();
            foodPairing.SuggestedProducts = requestDto.SuggestedProducts.ToList();
            return foodPairing;
        }

        private void Change(Action<List<FoodPairingDto>> change) => Change(foodPairings => { change(foodPairings); return true; });

        /// <summary>Loads the list, applies the change and writes the list back when the change reports one.</summary>
        private bool Change(Func<List<FoodPairingDto>, bool> change)
        {
            lock (_sync)
            {
                var foodPairings = JsonFile.Load<List<FoodPairingDto>>(_filePath);
                if (!change(foodPairings))
                    return false;
                JsonFile.Save(_filePath, foodPairings);
                return true;
            }
        }
    }
}
