/*
 * Lazily builds and then keeps the restaurant sections that have at least one table, as a
 * registered singleton. The first read of AvailableSections loads sections from the operation
 * service and converts each through SectionFactory. It logs every section with its table count and
 * stores only the non-empty ones. Later reads return the same stored list, so sections are not
 * reloaded for the life of the instance.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using WaiterServer.Application.Factories;
using WaiterServer.Infrastructure.Logging;
using Waiter.Shared.Domain;
using Section = Waiter.Shared.Domain.Section;

namespace WaiterServer.Application.Sections
{
    [Singletone(typeof(ISectionsHandler))]
    public class CachedSections : ISectionsHandler
    {
        private readonly IOperationService _operationService;

        private List<Section> _availableSections;

        private ITerminalsGroup _hostTerminalsGroup;

        private ITerminalsGroup HostTerminalsGrooup
        {
            get
            {
                return _hostTerminalsGroup ?? (_hostTerminalsGroup = _operationService.GetHostTerminalsGroup());
            }
        }

        public List<Section> AvailableSections => _availableSections ?? (_availableSections = GetAvailableSections());

        private readonly ILogger<CachedSections> _logger = LogHost.GetLogger<CachedSections>();

        public CachedSections(IOperationService operationService)
        {
            _operationService = operationService;
        }

        private List<Section> GetAvailableSections()
        {
            IEnumerable<Section> availableSections =
                _operationService
                    .GetRestaurantSections()
                    .Select(restaurantSection => SectionFactory.Create(restaurantSection, _operationService));

            // The Select is deferred, so SectionFactory runs once for this log line and again for
            // the returned list; the log includes sections without tables that the result then
            // drops.
            var sectionLogInfos = availableSections.Select(x => $"{x.Name} TablesCount: {x.Tables.Count}");
            _logger.LogInformation("Sections:\n{sections}", string.Join("\n", sectionLogInfos));

            return availableSections.Where(s => s.Tables.Any()).ToList();
        }
    }
}
