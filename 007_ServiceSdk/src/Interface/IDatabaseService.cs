/*
 * Exposes the LiteDB database and typed named collections, which the repository layer reaches
 * through ModuleContext.
 */
using JetBrains.Annotations;
using LiteDB;

namespace Service.Sdk.Interface
{
    [PublicAPI]
    public interface IDatabaseService
    {
        [PublicAPI]
        LiteDatabase GetDatabase();
        [PublicAPI]
        ILiteCollection<T> GetCollection<T>(string name);
    }
}
