/*
 * Checks at startup that the plugin runs on a terminal marked compatible with single-instance
 * plugins. If it does not, the code only shows a warning on the terminal and logs it, and startup
 * continues.
 */
using Brarovo.Front.Api;

namespace WaiterServer.Infrastructure
{
    public class StartupValidator
    {
        public static void Validate()
        {
            ValidateCurrentTerminalIsMain();
        }

        public static void ValidateCurrentTerminalIsMain()
        {
            if (!PluginContext.Operations.GetHostTerminal().SingleInstancePluginsCompatible)
            {
                PluginContext.Operations.AddWarningMessage(
                    "Current Front terminal is not main. Run WaiterServer pligin on the main terminal only.", "WaiterServer");
                PluginContext.Log.Warn("Current Front terminal is not main. Run WaiterServer pligin on the main terminal only.");
            }
        }
    }
}
