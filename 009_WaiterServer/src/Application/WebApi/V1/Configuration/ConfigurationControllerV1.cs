/*
 * Builds the restaurant configuration that clients request. It merges plugin settings with front
 * API data: the host restaurant, the terminal group, order types and available sections. The
 * result is assembled in one object initializer. The queue-killer step may then fill in a default
 * section and table, and the configuration is returned as a completed task.
 */
using Microsoft.Extensions.Options;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Waiter.Shared.Domain;
using Waiter.Shared.Enums;
using WaiterServer.Application.Factories;
using WaiterServer.Application.Sections;
using WaiterServer.Application.WebApi.Controllers;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.WebApi.V1.Configuration
{
    public class ConfigurationControllerV1 : PluginController
    {
        private readonly WaiterServerConfig _waiterServerConfig;
        private readonly IOperationService _operationService;
        private readonly ISectionsHandler _sectionsHandler;

        public ConfigurationControllerV1(IOptionsSnapshot<WaiterServerConfig> options, 
            IOperationService operationService, ISectionsHandler sectionsHandler)
        {
            // Options are read once here, so the controller works with one snapshot of the plugin
            // settings for its whole lifetime.
            _waiterServerConfig = options.Value;
            _operationService = operationService;
            _sectionsHandler = sectionsHandler;
        }

        public Task<RestaurantConfiguration> GetRestaurantConfiguration()
        {
            // Only order types whose service type is ServeCustomers are offered, each converted by
            // OrderTypeFactory. The default section and table are filled in later.
            var configuration = new RestaurantConfiguration
            {
                IsLoyaltyPlantEnabled = _waiterServerConfig.Loyalty.LoyaltyPlant.Enabled,
                BrarovoName = _operationService.GetHostRestaurant().CompanyName,
                DepartmentId = _operationService.GetHostRestaurant().DepartmentId,
                FrontVersion = PluginInfo.FrontVersion,
                PluginVersion = PluginInfo.Version,
                IsCheckinEnabled = _waiterServerConfig.Loyalty.IsCheckinEnabled,
                RequestEstimatedNumberOfGuests = _waiterServerConfig.RequestEstimatedNumberOfGuests,
                CompanyCulture = _waiterServerConfig.CompanyCulture,
                IsCardOnEntryEnabled = _waiterServerConfig.CardOnEntryEnabled,
                CheckinReaderType = _waiterServerConfig.CheckinReaderType,
                OrderPaymentEnabled = _waiterServerConfig.Payment.OrderPaymentEnabled,
                MaxCourseNumber = _operationService.GetHostTerminalsGroup().MaxCourseNumber,
                ShowQuickMenuOnStart = _waiterServerConfig.ShowQuickMenuFirst,
                OrderTypeRequirement = GetOrderTypeRequirement(),
                OrderTypes = _operationService.GetOrderTypes()
                    .Where(type => type.OrderServiceType == OrderServiceTypes.ServeCustomers)
                    .Select(OrderTypeFactory.Create).ToList(),
                Sections = _sectionsHandler.AvailableSections,
                DoNotLeaveOrderAfterPrinting = _waiterServerConfig.DoNotLeaveOrderAfterPrinting
            };

            // Runs after the object is built because it may overwrite DefaultSectionId and
            // DefaultTableId.
            BuildQueueKillerConfiguration(configuration);

            return Task.FromResult(configuration);
        }

        /// <summary>
        /// Translates the host restaurant's fill requirement into the client enum. Zero or negative
        /// values are cast unchanged, while a positive value n becomes the flag 2^n, so 1 maps to 2
        /// and 3 maps to 8.
        /// </summary>
        private OrderTypeRequirement GetOrderTypeRequirement()
        {
            var requirements = _operationService.GetHostRestaurant().OrderTypeFillRequirements;

            if (requirements <= 0)
            {
                return (OrderTypeRequirement) requirements;
            }

            return (OrderTypeRequirement) (int) Math.Pow(2, (int) requirements);
        }

        /// <summary>
        /// Добавляет в конфигурацию настройки QueueKiller а, если они были заданы в конфиге плагина
        /// </summary>
        private void BuildQueueKillerConfiguration(RestaurantConfiguration configuration)
        {
            // Nothing is set when no queue-killer section name is configured.
            if (!string.IsNullOrWhiteSpace(_waiterServerConfig.QueueKiller.SectionName))
            {
                try
                {
                    // Section names are compared case-insensitively by lowering both sides, and
                    // the first match wins.
                    var section = _sectionsHandler.AvailableSections.FirstOrDefault(section =>
                        section.Name.ToLower() == _waiterServerConfig.QueueKiller.SectionName.ToLower());
                    if (section != null)
                    {
                        // The table is looked up by its number, only within the matched section.
                        var table = section.Tables.FirstOrDefault(table =>
                            table.Number == _waiterServerConfig.QueueKiller.TableNumber);
                        if (table != null)
                        {
                            // Both ids are set together, and only when both the section and the
                            // table were found. Otherwise they keep their existing values.
                            configuration.DefaultSectionId = section.Id;
                            configuration.DefaultTableId = table.Id;
                        }
                    }
                }
                catch
                {
                    // Any exception during the lookup, such as one thrown by a section with a null
                    // name, resets both defaults to Guid.Empty.
                    configuration.DefaultSectionId = Guid.Empty;
                    configuration.DefaultTableId = Guid.Empty;
                }
            }
        }
    }
}
