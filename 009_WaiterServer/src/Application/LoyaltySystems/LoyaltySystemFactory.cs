/*
 * Registers a transient factory that picks one loyalty system from the current configuration on
 * each resolution. When the trusted-guest assembly can be initialized, the chosen system is
 * wrapped in the trusted-guest decorator. Selection order is external loyalty, then card loyalty,
 * then the Brd system.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using WaiterServer.Application.LoyaltySystems.Brd;
using WaiterServer.Application.LoyaltySystems.Card5;
using WaiterServer.Application.LoyaltySystems.ExternalData;
using WaiterServer.Application.LoyaltySystems.ExternalLoyalty;
using WaiterServer.Application.LoyaltySystems.TrustedGuest;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.LoyaltySystems
{
    public static class LoyaltySystemFactory
    {
        public static IServiceCollection AddLoyalty(this IServiceCollection serviceCollection)
        {
            // Because the registration is transient, selection reruns against CurrentValue on
            // every resolution, and a configuration change applies to later resolutions.
            return serviceCollection.AddTransient(CreateLoyaltySystem);
        }

        public static ILoyaltySystem CreateLoyaltySystem(IServiceProvider services)
        {
            var settings = GetSettings(services);
            var loyaltyProvider = GetLoyaltySystem(services, settings);

            return WrapInTrustedGuest(loyaltyProvider, services);
        }

        private static WaiterServerConfig GetSettings(IServiceProvider services)
        {
            var optionsMonitor = services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>();
            return optionsMonitor.CurrentValue;
        }

        /// <summary>
        /// The ?? chain gives external loyalty priority. If both ExternalLoyalty and CardLoyalty
        /// are enabled, the external system wins and Card5 is never resolved. If neither is
        /// enabled, BrdLoyaltySystem is the fallback.
        /// </summary>
        public static ILoyaltySystem GetLoyaltySystem(IServiceProvider services, WaiterServerConfig settings) =>
            CreateExternalLoyaltySystem(settings, services) ?? CreateCardLoyaltySystem(settings, services) ?? services.GetRequiredService<BrdLoyaltySystem>();

        public static ILoyaltySystem? CreateCardLoyaltySystem(WaiterServerConfig settings, IServiceProvider services)
        {
            if (settings.Loyalty.CardLoyalty.Enabled)
                return services.GetRequiredService<Card5LoyaltySystem>();
            return null;
        }

        /// <summary>
        /// Enabled with a blank or whitespace Url selects ExternalDataLoyaltySystem, and enabled
        /// with any other Url selects ExternalLoyaltySystem. When disabled it returns null so the
        /// chain falls through.
        /// </summary>
        public static ILoyaltySystem? CreateExternalLoyaltySystem(WaiterServerConfig settings, IServiceProvider services)
        {
            var loyalty = settings.Loyalty;
            if (loyalty.ExternalLoyalty.Enabled)
            {
                if (string.IsNullOrWhiteSpace(loyalty.ExternalLoyalty.Url))
                    return services.GetRequiredService<ExternalDataLoyaltySystem>();
                return services.GetRequiredService<ExternalLoyaltySystem>();
            }
            return null;
        }

        /// <summary>
        /// TryInitialize runs on every factory call but returns at once after a prior success. If
        /// it fails, the unwrapped system is returned.
        /// </summary>
        public static ILoyaltySystem WrapInTrustedGuest(ILoyaltySystem loyaltySystem, IServiceProvider services)
        {
            var trustedGuestAssembly = services.GetRequiredService<ITrustedGuestAssembly>();
            return trustedGuestAssembly.TryInitialize()
                ? new TrustedGuestLoyaltySystem(loyaltySystem, trustedGuestAssembly!)
                : loyaltySystem;
        }
    }
}
