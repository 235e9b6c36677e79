/*
 * Runs the service SDK's repository against a fresh LiteDB file. It deletes any earlier database
 * and log file, registers a LiteDB-backed IDatabaseService as a singleton, and initialises
 * ModuleContext with that provider. It then adds, updates, reads, deletes and lists Dish entries
 * through the repository DatabaseManager gives for the dishes collection, and finally
 * uninitialises ModuleContext.
 */
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Service.Sdk;
using Service.Sdk.Data;
using Service.Sdk.Interface;

namespace ServiceSdkExample
{
    /// <summary>
    /// The caller's part: an IDatabaseService over one LiteDB file.
    /// </summary>
    public class LiteDbDatabaseService : IDatabaseService, IDisposable
    {
        private readonly LiteDatabase _database;

        public LiteDbDatabaseService(string fileName)
        {
            _database = new LiteDatabase(fileName);
        }

        public LiteDatabase GetDatabase() => _database;

        public ILiteCollection<T> GetCollection<T>(string name) => _database.GetCollection<T>(name);

        public void Dispose() => _database.Dispose();
    }

    public class Dish : IEntity
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var fileName = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "service-sdk-example.db");
            File.Delete(fileName);
            // For a database at /tmp/x.db, the extension is dropped, giving /tmp/x, and then
            // -log.db is added, so /tmp/x-log.db is removed and no stored data survives from an
            // earlier run.
            File.Delete(Path.ChangeExtension(fileName, null) + "-log" + Path.GetExtension(fileName));
            using var provider = new ServiceCollection()
                .AddSingleton<IDatabaseService>(_ => new LiteDbDatabaseService(fileName))
                .BuildServiceProvider();
            ModuleContext.Initialize(provider);

            // It is declared after the provider, so at the end of Main the repository is disposed
            // first. The provider is disposed next, and it disposes the LiteDbDatabaseService it
            // created, which closes the database.
            using var dishes = new DatabaseManager().GetRepository<Dish>("dishes");
            var soup = new Dish { Id = ObjectId.NewObjectId(), Name = "Soup", Price = 4.5m };
            dishes.Add(soup);
            soup.Price = 5m;
            dishes.Update(soup);
            var tea = new Dish { Id = ObjectId.NewObjectId(), Name = "Tea", Price = 2m };
            dishes.Update(tea); // not stored yet: inserted
            Console.WriteLine($"by id: {dishes.GetById(soup.Id).Name} {dishes.GetById(soup.Id).Price}");
            dishes.Delete(tea);
            foreach (var dish in dishes.GetAll())
            {
                Console.WriteLine($"stored: {dish.Name} {dish.Price}");
            }
            ModuleContext.Uninitialize();
        }
    }
}
