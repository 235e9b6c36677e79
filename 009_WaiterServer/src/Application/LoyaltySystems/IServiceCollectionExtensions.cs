/*
 * Registers a transient factory that picks the loyalty system from the current settings each time
 * ILoyaltySystem is resolved. Card loyalty is checked first, then external loyalty, and the
 * baseline system is the fallback. Whichever system is chosen is wrapped in the trusted-guest
 * decorator when its decoding assembly can be loaded.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using WaiterServer.Infrastructure.ConfigJson;

namespace WaiterServer.Application.LoyaltySystems
{
    public static class IServiceCollectionExtensions
    {
        public static IServiceCollection AddLoyalty(this IServiceCollection serviceCollection)
        {
            return serviceCollection.AddTransient(CreateLoyaltySystem);
        }

        public static ILoyaltySystem CreateLoyaltySystem(IServiceProvider services)
        {
            var configuration = services.GetRequiredService<IOptionsMonitor<WaiterServerConfig>>();
            var settings = configuration.CurrentValue;
            // The two modes are mutually exclusive; enabling both makes every resolution of
            // ILoyaltySystem throw.
            if (settings.Loyalty.CardLoyalty.Enabled && settings.Loyalty.ExternalLoyalty.Enabled)
            {
                throw new InvalidOperationException("Multiple loyalty systems enabled.");
            }

            return WrapInTrustedGuest(CreateCardLoyaltySystem(settings, services)
                ?? CreateExternalLoyaltySystem(settings, services)
                ?? services.GetRequiredService<BrdLoyaltySystem>(), services);
        }

        public static ILoyaltySystem WrapInTrustedGuest(ILoyaltySystem loyaltySystem, IServiceProvider services)
        {
            var assembly = services.GetRequiredService<TrustedGuestLoyaltySystem.IAssembly>();
            // TryInitialize runs on each resolution; if the assembly file is absent it returns
            // false and the chosen system is returned unwrapped.
            if (assembly.TryInitialize())
            {
                return new TrustedGuestLoyaltySystem(loyaltySystem, assembly);
            }

            return loyaltySystem;
        }

        public static ILoyaltySystem? CreateExternalLoyaltySystem(WaiterServerConfig settings, IServiceProvider services)
        {
            if (settings.Loyalty.ExternalLoyalty.Enabled)
            {
                // A blank URL selects the variant that stores scanned values on the order instead
                // of calling an HTTP service.
                if (string.IsNullOrWhiteSpace(settings.Loyalty.ExternalLoyalty.Url))
                {
                    return services.GetRequiredService<ExternalDataLoyaltySystem>();
                }
                else
                {
                    return services.GetRequiredService<ExternalLoyaltySystem>();
                }
            }

            return null;
        }

        public static ILoyaltySystem? CreateCardLoyaltySystem(WaiterServerConfig settings, IServiceProvider services)
        {
            if (settings.Loyalty.CardLoyalty.Enabled)
            {
                return services.GetRequiredService<Card5LoyaltySystem>();
            }

            return null;
        }
    }
}
