/*
 * ModuleContext is static for the whole process, so each test first calls Uninitialize to start
 * from a clean state. The first test checks that accessors throw before Initialize, that a second
 * Initialize is refused, and that re-initialising after Uninitialize is allowed. The second
 * registers a LiteDB database on a temp path as IDatabaseService and checks the repository's
 * insert-or-replace Update.
 */
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Service.Sdk;
using Service.Sdk.Data;
using Service.Sdk.Interface;
using ServiceSdkExample;
using Xunit;

namespace Service.Sdk.Tests
{
    // One class: ModuleContext is process-wide, so these tests must not run in parallel.
    public class ModuleContextTests
    {
        [Fact]
        public void AccessorsThrowBeforeInitializeAndSecondInitializeIsRefused()
        {
            ModuleContext.Uninitialize();
            Assert.Throws<InvalidOperationException>(() => ModuleContext.SentryService);
            Assert.Throws<InvalidOperationException>(() => new DatabaseManager().GetRepository<Dish>("dishes"));

            var provider = new ServiceCollection().BuildServiceProvider();
            ModuleContext.Initialize(provider);
            Assert.Throws<InvalidOperationException>(() => ModuleContext.Initialize(provider));
            // The empty provider has no Sentry service registered, so the accessor returns null
            // instead of throwing.
            Assert.Null(ModuleContext.SentryService);

            ModuleContext.Uninitialize();
            ModuleContext.Initialize(provider);
            ModuleContext.Uninitialize();
        }

        [Fact]
        public void UpdateInsertsWhenMissingAndReplacesWhenStored()
        {
            var fileName = Path.GetTempFileName();
            // GetTempFileName creates an empty file; deleting it leaves only an unused path for
            // the database to open.
            File.Delete(fileName);
            using var database = new LiteDbDatabaseService(fileName);
            ModuleContext.Uninitialize();
            ModuleContext.Initialize(new ServiceCollection().AddSingleton<IDatabaseService>(database).BuildServiceProvider());
            try
            {
                using var repository = new DatabaseManager().GetRepository<Dish>("dishes");
                var dish = new Dish { Id = ObjectId.NewObjectId(), Name = "Soup", Price = 4m };
                // The first Update inserts the dish; after the price change the second replaces
                // it, leaving one record priced 5.
                repository.Update(dish);
                dish.Price = 5m;
                repository.Update(dish);

                Assert.Equal(5m, Assert.Single(repository.GetAll()).Price);
                repository.Delete(dish);
                Assert.Null(repository.GetById(dish.Id));
            }
            finally
            {
                // The context is cleared even if an assertion fails, so the database is not left
                // registered for the next test.
                ModuleContext.Uninitialize();
            }
        }
    }
}
