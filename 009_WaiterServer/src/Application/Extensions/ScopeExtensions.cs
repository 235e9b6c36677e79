/*
 * Adds restaurant, terminal and front-application details to a Sentry scope as tags and contexts.
 * The restaurant and terminal are fetched first, and then tags, contexts and front info are added
 * in that order. Any exception stops the remaining steps and is swallowed, so a failed fetch adds
 * nothing while a later failure leaves the earlier tags in place.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Sentry;
using WaiterServer.Infrastructure;

namespace WaiterServer.Application.Extensions
{
    public static class ScopeExtensions
    {
        public static void AddRestaurantContext(this Scope scope)
        {
            try
            {
                var restaurant = PluginContext.Operations.GetHostRestaurant();
                var terminal = PluginContext.Operations.GetHostTerminal();

                AddRestaurantInfoTags(scope, restaurant, terminal);
                AddRestaurantInfoContext(scope, restaurant, terminal);
                AddFrontInfo(scope);
            }
            catch (System.Exception)
            {
                // Мы не хотим ломать отправку какими-то дополнительными данными в Sentry.
            }
        }

        private static void AddRestaurantInfoTags(Scope scope, IRestaurant restaurant, ITerminal terminal)
        {
            scope.SetTag("restaurant.department_id", restaurant.DepartmentId.ToString());
            scope.SetTag("restaurant.terminal_id", terminal.Id.ToString());
            scope.SetTag("restaurant.name", restaurant.Name);
        }

        private static void AddRestaurantInfoContext(Scope scope, IRestaurant restaurant, ITerminal terminal)
        {
            // The whole restaurant and terminal objects are stored as named contexts, replacing
            // any earlier entries under those names.
            scope.Contexts["Restaurant"] = restaurant;
            scope.Contexts["Terminal"] = terminal;
        }
        
        private static void AddFrontInfo(Scope scope)
        {
            scope.SetTag("front.version", PluginInfo.FrontVersion.ToString());
            scope.SetTag("front.type", PluginInfo.IsSyrve ? "syrve" : "iiko");
        }
    }
}
