/*
 * Builds the data for the plugin's status page and maps its web routes through Nancy.
 * IndexModel.Create reads the restaurant, terminals group, versions, culture and menu date from
 * the host and the service container at the moment it is called. IndexModule binds the page, QR
 * and settings routes to the controller through HandleRequest. It also answers two settings
 * actions itself: a reachability check of an external loyalty address, and a reset that only
 * redirects back to the settings page.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Nancy;
using Nancy.Responses.Negotiation;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using WaiterServer.Application.MenuService;
using WaiterServer.Application.WebApi.Modules;
using WaiterServer.Infrastructure;
using WaiterServer.Infrastructure.ConfigJson;
using Waiter.Shared.Domain.MenuAggregate;

namespace WaiterServer.Ui.Web.Pages.Index
{
    public class IndexModel
    {
        public Guid TerminalsGroupId { get; set; }
        public string? FrontVersion { get; set; }
        public string? PluginVersion { get; set; }
        public Guid RestaurantDepartmentId { get; set; }
        public string? TerminalsGroupName { get; set; }
        public string RestaurantName { get; set; }
        public string? MenuVersionAndTime { get; set; }
        public string PriceCategory { get; set; }
        public string? MenuUpdateCronStatus { get; set; }
        /// <summary>
        /// Static, so one value is shared by every model instance, and only this assembly can set
        /// it.
        /// </summary>
        public static string? MenuUpdateCronResultString { get; internal set; }
        public string? Culture { get; set; }

        /// <summary>
        /// Both values are resolved from the service container on each access, so they reflect the
        /// current menu and the latest configuration.
        /// </summary>
        static Menu Menu => Program.Services.GetRequiredService<IMenuProvider>().Menu;
        static WaiterServerConfig Configuration => Program.Services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>().CurrentValue;

        /// <summary>
        /// Each call queries the host again; when the terminals group has no price category,
        /// PriceCategory becomes " ()".
        /// </summary>
        public static IndexModel Create() =>
            new()
            {
                RestaurantName = PluginContext.Operations.GetHostRestaurant().CompanyName,
                RestaurantDepartmentId = PluginContext.Operations.GetHostRestaurant().DepartmentId,
                TerminalsGroupId = PluginContext.Operations.GetHostTerminalsGroup().Id,
                TerminalsGroupName = PluginContext.Operations.GetHostTerminalsGroup().Name,
                FrontVersion = PluginInfo.FrontVersion.ToString(),
                PluginVersion = PluginInfo.Version.ToString(),
                Culture = Configuration.CompanyCulture.Culture.Name,
                MenuVersionAndTime = Menu.Date.ToString(),
                PriceCategory = $"{PluginContext.Operations.GetHostTerminalsGroup().PriceCategory?.Name} ({PluginContext.Operations.GetHostTerminalsGroup().PriceCategory?.Id})"
            };
    }

    public class IndexModule : PluginNancyModule<IndexController>
    {
        public IndexModule(IServiceProvider services) : base(services)
        {
            Get["/", runAsync: true] = (_, ct) =>
                HandleRequest<Negotiator>(x => x.GetHome(this));

            Get["/settings", runAsync: true] = (_, ct) =>
                HandleRequest<Negotiator>(x => x.GetSettings(this));
            
            Get["/licensing", runAsync: true] = (_, ct) =>
                HandleRequest<Negotiator>(x => x.GetLicensingView(this));

            Get["/qr", runAsync: true] = (_, ct) =>
                HandleRequest<Response>(x => x.GetQr());

            Post["/settings", runAsync: true] = (_, ct) =>
                HandleRequest<object>(x => x.SaveSettings(this));

            // Unlike the routes above, these settings actions run synchronously.
            Post["/settings/checkCardLoyalty/"] = (_) =>
                HandleRequest<object>(x => x.CheckCard());

            Post["/settings/pingExternalLoyaltySystem/"] = (_) =>
            {
                var request = this.FromBody<Ping5WebSettingsRequest>();
                var httpClient = new HttpClient() {Timeout = TimeSpan.FromSeconds(5)};
                
                if (string.IsNullOrWhiteSpace(request.Address))
                    return "Invalid Url address.";
            
                if (!Uri.TryCreate($"{request.Address}/ping", UriKind.Absolute, out var uriResult)
                    || uriResult.Scheme != Uri.UriSchemeHttp)
                        return $"{request.Address} - Invalid Url address.";
            
                // Waits up to the five-second client timeout. Only a 204 No Content reply counts
                // as success; any other status is reported with its code.
                var httpResponse = httpClient.GetAsync(uriResult).Result;
            
                return httpResponse.StatusCode == System.Net.HttpStatusCode.NoContent
                    ? "Successfully connected."
                    : $"Error while connecting {request.Address}, StatusCode: {httpResponse.StatusCode}";
            };

            Post["/settings/reset"] = _ =>
            {
                // Reset changes nothing here and only redirects to the settings page.
                return Response.AsRedirect("/settings");
            };

        }
    }
}
