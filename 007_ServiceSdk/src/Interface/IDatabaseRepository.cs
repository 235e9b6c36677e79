/*
 * Contract for typed storage access: list all, add, delete, update and look up by ObjectId,
 * released through Dispose.
 */
using JetBrains.Annotations;
using LiteDB;
using System;
using System.Collections.Generic;

namespace Service.Sdk.Interface
{
    [PublicAPI]
    public interface IDatabaseRepository<T> : IDisposable
    {
        [PublicAPI]
        IEnumerable<T> GetAll();       
        [PublicAPI]
        void Add(T data);
        [PublicAPI]
        void Delete(T data);
        [PublicAPI]
        void Update(T data);
        [PublicAPI]
        T GetById(ObjectId id);
    }
}
