/*
 * Contract for getting a typed repository over a named collection of entities with an ObjectId
 * key.
 */
using JetBrains.Annotations;
using LiteDB;

namespace Service.Sdk.Interface
{
    [PublicAPI]
    public interface IDatabaseManager
    {
        IDatabaseRepository<T> GetRepository<T>(string collectionName) where T : IEntity;
    }
}
