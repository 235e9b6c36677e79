/*
 * Process-wide switches held as static properties, each false until code sets it.
 */
namespace WaiterServer.Application
{
    public static class FeatureFlags
    {
        public static bool DxBxIntegrationEnabled { get; set; }

        public static bool RequestsTracingEnabled { get; set; }

        public static bool FoodPairingsEnabled { get; set; }
        
        public static bool MenuUpdateFilterEnabled { get; set; }
    }
}
