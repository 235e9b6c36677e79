using JetBrains.Annotations;
using LiteDB;

namespace Service.Sdk.Interface
{
    [PublicAPI]
    public interface IEntity //интерфейс для сущностей БД
    {
        /// <summary>
        /// BsonId makes Id the document key used by GetById and Delete.
        /// </summary>
        [BsonId]
        ObjectId Id { get; set; }
    }
}
