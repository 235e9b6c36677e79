/*
 * Maps the web admin's GET and POST routes onto IndexController actions through the base module's
 * HandleRequest. Its type argument names what each action returns: a negotiated view for the
 * pages, a raw Response for /qr and a plain object for the settings posts.
 */
using System;
using Nancy;
using Nancy.Responses.Negotiation;
using WaiterServer.SelfHost.WebAdmin.Controllers;
using WaiterServer.SelfHost.WebAdmin.SeedWork;

namespace WaiterServer.SelfHost.WebAdmin.Pages.Index
{
    /// <summary>
    /// Routes of the web admin's pages to IndexController.
    /// </summary>
    public class IndexModule : PluginNancyModule<IndexController>
    {
        public IndexModule(IServiceProvider services) : base(services)
        {
            Get("/", _ => HandleRequest<Negotiator>(x => x.GetHome(this)));
            Get("/settings", _ => HandleRequest<Negotiator>(x => x.GetSettings(this)));
            Get("/licensing", _ => HandleRequest<Negotiator>(x => x.GetLicensingView(this)));
            Get("/qr", _ => HandleRequest<Response>(x => x.GetQr()));
            Post("/settings", _ => HandleRequest<object>(x => x.SaveSettings(this)));
            Post("/settings/checkCardLoyalty/", _ => HandleRequest<object>(x => x.CheckCard()));
            Post("/settings/reset", _ => HandleRequest<object>(x => x.ResetSettings(this)));
        }
    }
}
