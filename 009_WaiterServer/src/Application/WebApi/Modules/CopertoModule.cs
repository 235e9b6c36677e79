/*
 * Exposes one asynchronous GET route, coperto under the api/ base path, which calls
 * CopertoController.GetCoperto through HandleRequest.
 */
using System;
using Nancy.Security;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules;

public class CopertoModule : PluginNancyModule<CopertoController>
{
    public CopertoModule(IServiceProvider services) : base(services, "api/")
    {
        Get["coperto", true] = (p, ct) => HandleRequest(x => x.GetCoperto());
    }
}
