/*
 * Hands out repositories that wrap named collections of the LiteDB database resolved through
 * ModuleContext, giving access to entities keyed by ObjectId. Each GetRepository call builds a
 * fresh repository, so ModuleContext must be initialized first or construction throws.
 */
using JetBrains.Annotations;
using LiteDB;
using Service.Sdk.Interface;
using System;
using System.Collections.Generic;

namespace Service.Sdk.Data
{
    [PublicAPI]
    public class DatabaseManager : IDatabaseManager
    {
        public IDatabaseRepository<T> GetRepository<T>(string collectionName) where T : IEntity
        {
            return new DatabaseRepository<T>(collectionName);
        }
    }

    internal class DatabaseRepository<T> : IDatabaseRepository<T> where T : IEntity
    {
        private readonly ILiteCollection<T> _collection;

        public DatabaseRepository(string collectionName)
        {
           // The collection is fetched once here, so the database service is resolved when the
           // repository is built, not on each call.
           _collection = ModuleContext.Database.GetCollection<T>(collectionName);
        }

        public IEnumerable<T> GetAll()
        {
            return _collection.FindAll();
        }

        public void Add(T data)
        {
            _collection.Insert(data);
        }

        public void Delete(T data)
        {
            _collection.Delete(data.Id);
        }

        public void Update(T data)
        {
            // Acts as an upsert: an Id with no stored record inserts the entity instead of
            // updating, so callers need not check first.
            var exist = _collection.FindById(data.Id);

            if (exist == null)
            {
                _collection.Insert(data);
                return;
            }
            _collection.Update(data);
        }

        public T GetById(ObjectId id)
        {
            return _collection.FindById(id);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
