/*
 * Gathers details about the host restaurant, terminal group, terminal, plugin and front versions
 * and menu date into one object for the admin index page. Create queries the plugin host
 * operations and reads the menu from the application's static service provider. The object is
 * filled once at creation and nothing here keeps it updated.
 */
using Brarovo.Front.Api;
using System;
using WaiterServer.Application.MenuService;
using WaiterServer.Infrastructure;
using Waiter.Shared.Domain.MenuAggregate;
using Microsoft.Extensions.DependencyInjection;

namespace WaiterServer.SelfHost.WebAdmin.Pages.Index
{
    public class IndexModel
    {
        public Guid TerminalsGroupId { get; set; }
        public string FrontVersion { get; set; }
        public string PluginVersion { get; set; }
        public Guid RestaurantDepartmentId { get; set; }
        public string TerminalsGroupName { get; set; }
        public string RestaurantName { get; set; }
        public DateTime MenuDate { get; set; }
        public string CompanyName { get; set; }
        public Guid TerminalId { get; set; }
        public string TerminalName { get; set; }

        /// <summary>
        /// The menu provider is looked up anew on each read, so Program.Services must be set and
        /// hold an IMenuProvider before Create runs.
        /// </summary>
        private static Menu Menu => Program.Services.GetService<IMenuProvider>().Menu;

        public static IndexModel Create()
        {
            // The three host lookups run on every call, so each new model reflects the host's
            // state at that moment.
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            var terminal = PluginContext.Operations.GetHostTerminal();

            // Versions are stored as strings, and the menu date is converted to the server's local
            // time: a Utc value is shifted, an Unspecified one is treated as UTC, and a Local one
            // is left unchanged.
            return new IndexModel
            {
                RestaurantName = restaurant.Name,
                RestaurantDepartmentId = restaurant.DepartmentId,
                TerminalsGroupId = terminalsGroup.Id,
                TerminalsGroupName = terminalsGroup.Name,
                FrontVersion = PluginInfo.FrontVersion.ToString(),
                PluginVersion = PluginInfo.Version.ToString(),
                MenuDate = Menu.Date.ToLocalTime(),
                CompanyName = restaurant.CompanyName,
                TerminalId = terminal.Id,
                TerminalName = terminal.Name,
            };
        }
    }
}
