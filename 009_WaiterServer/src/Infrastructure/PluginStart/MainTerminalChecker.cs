/*
 * Reports whether the host terminal is the main terminal, as read from the front's host terminal
 * settings.
 */
using Microsoft.Extensions.Hosting;
using Brarovo.Front.Api;
using Waiter.Shared.Resources;

namespace WaiterServer.Infrastructure.PluginStart;

public static class MainTerminalChecker
{
    public static bool IsTerminalMain()
    {
        return PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
    }
}
