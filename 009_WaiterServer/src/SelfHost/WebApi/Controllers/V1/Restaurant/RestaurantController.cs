/*
 * Gives clients restaurant-level data: terminal identity, active deletion reasons and one combined
 * configuration object. The configuration merges several sources: the host restaurant and terminal
 * group from the front operation service, the plugin's JSON settings, the marking provider, the
 * professional license, plugin info and feature flags. It also works out two derived values, an
 * order-type requirement and a default dish id looked up in the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Microsoft.Extensions.Options;
using Waiter.Shared.Domain;
using Waiter.Shared.Domain.Food;
using Waiter.Shared.Enums;
using WaiterServer.Application.Factories;
using WaiterServer.Application.MenuService;
using WaiterServer.Infrastructure.ConfigJson;
using Waiter.Shared.Domain.MenuAggregate;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Waiter.Shared.Domain.OrderAggregate;
using WaiterServer.Application;
using WaiterServer.Application.Licensing.WaiterProfessionalLicensing;
using WaiterServer.Application.Marking;
using WaiterServer.Infrastructure;

namespace WaiterServer.SelfHost.WebApi.Controllers.V1.Restaurant;

[RoutePrefix("api/v1/restaurant")]
public partial class RestaurantController : RestApiController
{
    private readonly IMenuProvider _menuProvider;
    private readonly IMarkingProvider _markingProvider;
    private readonly IWaiterProfessionalLicenseService _waiterProfessionalLicenseService;
    private readonly WaiterServerConfig _configuration;

    public RestaurantController(IMenuProvider menuProvider,
        IOperationService operationService,
        IOptionsSnapshot<WaiterServerConfig> options,
        IMarkingProvider markingProvider,
        IWaiterProfessionalLicenseService waiterProfessionalLicenseService)
    {
        _menuProvider = menuProvider;
        _operationService = operationService;
        _markingProvider = markingProvider;
        _waiterProfessionalLicenseService = waiterProfessionalLicenseService;
        // The settings are read once, when the controller is built, and held for its lifetime.
        _configuration = options.Value;
    }

    [AllowAnonymous]
    [Route("info")]
    [HttpGet]
    public Waiter.Shared.Domain.Terminal GetTerminalInfo()
    {
        // This action is anonymous and reads through the static PluginContext instead of the
        // injected operation service.
        return new Waiter.Shared.Domain.Terminal(                    
            PluginContext.Operations.GetHostRestaurant().CompanyName, 
            PluginContext.Operations.GetHostTerminalsGroup().Name);
    }

    [Route("deletionReasons")]
    [HttpGet]
    public IReadOnlyList<DeletionReason> GetDeletionReasons()
    {
        // Each active removal type is mapped to a deletion reason, and the results are
        // materialized into a list before returning.
        return _operationService.GetActiveRemovalTypes()
            .Select(DeletionReasonFactory.Create)
            .ToList();
    }

    [Route("configuration")]
    [HttpGet]
    public RestaurantConfiguration GetRestaurantConfiguration()
    {
        var terminal = _operationService.GetHostTerminalsGroup();
        var restaurant = _operationService.GetHostRestaurant();
        // Only order types with the Common service type are offered, and course-name keys are cast
        // to CourseNumber. Food pairings turn on when either the feature flag is set or a
        // professional license is present. GetDefaultDishId can throw here when the configured SKU
        // is missing from the menu, which fails the whole request.
        var configuration = new RestaurantConfiguration
        {
            IsLoyaltyPlantEnabled = _configuration.Loyalty.LoyaltyPlant.Enabled,
            BrarovoName = restaurant.CompanyName,
            DepartmentId = restaurant.DepartmentId,
            FrontVersion = PluginInfo.FrontVersion,
            PluginVersion = PluginInfo.Version,
            RequestEstimatedNumberOfGuests = _configuration.RequestEstimatedNumberOfGuests,
            Region = _configuration!.RestaurantRegion,
            IsCardOnEntryEnabled = _configuration!.CardOnEntryEnabled,
            CheckinReaderType = _configuration.CheckinReaderType,
            MaxCourseNumber = terminal.MaxCourseNumber,
            ServicePrintOnOrderExit = terminal.ServicePrintOnOrderExit,
            OrderTypeRequirement = GetOrderTypeRequirement(),
            OrderTypes = _operationService.GetOrderTypes()
                .Where(type => type.OrderServiceType == OrderServiceTypes.Common)
                .Select(OrderTypeFactory.Create)
                .ToList(),
            DoNotLeaveOrderAfterPrinting = _configuration.DoNotLeaveOrderAfterPrinting,
            UriForWebViewInApp = _configuration.UriForWebViewInApp,
            DefaultDish = GetDefaultDishId(),
            IsFastFoodMode = terminal.ServiceMode == ServiceMode.FastFood,
            DepartmentCode = restaurant.DepartmentCode,
            IsTabMode = terminal.IsTabMode,
            CustomCourseNames = restaurant.CourseCustomNames.ToDictionary(x => (CourseNumber)x.Key, x => x.Value),
            ExternalOrdersFilterEnabled = _configuration.ExternalOrdersFilterEnabled,
            OnlineMarkingCodeVerificationEnabled = _markingProvider.VerifyMarkingCodeEnabled,
            CashPaymentTypesEnabled = _configuration.Payment.CashPaymentTypesEnabled,
            FoodPairingsEnabled = FeatureFlags.FoodPairingsEnabled || _waiterProfessionalLicenseService.HasLicense()
        };
        // Out-of-stock list editing is offered only with the professional license, and it is set
        // after the initializer from a second license check.
        configuration.OutOfStockListEditingEnabled = _waiterProfessionalLicenseService.HasLicense();
        return configuration;
        
    }

    private OrderTypeRequirement GetOrderTypeRequirement()
    {
        var requirement = _operationService.GetHostRestaurant().OrderTypeFillRequirements;
        // Values up to zero are cast as they are. A positive value n becomes the enum value 2^n,
        // so 1 gives 2 and 3 gives 8, which maps positive settings onto single-bit values.
        return (int)requirement switch
        {
            <= 0 => (OrderTypeRequirement)requirement,
            _ => (OrderTypeRequirement)Math.Pow(2, (int)requirement)
        };
    }

    private Guid? GetDefaultDishId()
    {
        var articul = _configuration.DefaultDishArticul;
        
        // A blank or whitespace SKU means there is no default dish, and the menu is not searched.
        if (string.IsNullOrWhiteSpace(articul))
            return null;

        // The first product whose Number equals the SKU wins. If none matches, a plain Exception
        // naming the SKU is thrown to the caller.
        var productId = (_menuProvider.Menu.AllProducts.FirstOrDefault(x => x.Number.Equals(articul)) ??
                         throw new Exception($"Product for SKU {articul} not found.")).Id;
        return productId;
    }
}
