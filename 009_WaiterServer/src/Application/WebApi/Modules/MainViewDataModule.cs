/*
 * Exposes GET /api/op/mainviewdata/{userid}. It casts the userid segment to a Guid and passes it
 * to MainViewDataController.GetMainviewdata.
 */
using System;
using Nancy;
using Nancy.Security;
using WaiterServer.Application.WebApi.Controllers;

namespace WaiterServer.Application.WebApi.Modules;

public class MainViewDataModule : SecureNancyModule<MainViewDataController>
{
    public MainViewDataModule(IServiceProvider services) : base(services, "/api/op/")
    {
        Get["mainviewdata/{userid}", true] = (p, ct) => HandleRequest(x => x.GetMainviewdata((Guid)p.userid));
    }
}
