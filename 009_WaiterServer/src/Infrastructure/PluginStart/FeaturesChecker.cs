/*
 * Adds a warning asking to update the plugin to a newer front API when IsNewerFrontApiAvailable
 * reports true.
 */
using Brarovo.Front.Api;
using Waiter.Shared.Resources;

namespace WaiterServer.Infrastructure.PluginStart;

public static class FeaturesChecker
{
    public static void WarnNotAllFeaturesAvailable()
    {
        if (IsNewerFrontApiAvailable())
            PluginContext.Operations.AddWarningMessage(Translate.UpdatePluginToNewerFrontApi, "WaiterServer");
    }

    private static bool IsNewerFrontApiAvailable()
    {
        return false;
    }
}
