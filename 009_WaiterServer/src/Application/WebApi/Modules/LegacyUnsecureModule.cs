/*
 * Serves three parameterless LegacyController reads under /api/op/, which are terminal info, the
 * menu and the menu date. The base is PluginNancyModule rather than the SecureNancyModule used by
 * LegacyModule.
 */
using System;
using Nancy;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules;

public class LegacyUnsecureModule: PluginNancyModule<LegacyController>
{
    public LegacyUnsecureModule(IServiceProvider services) : base(services, "/api/op/")
    {
        Get["getTerminalInfo", true] = (p, ct) => HandleRequest(x => x.GetTerminalInfo());
        Get["menu", true] = (p, ct) => HandleRequest(x => x.GetMenu());
        Get["menu/date", true] = (p, ct) => HandleRequest(x => x.GetMenuDate());
    }
}
