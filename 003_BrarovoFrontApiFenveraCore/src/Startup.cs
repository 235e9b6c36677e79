using System.Web.Http;
using Owin;

namespace Brarovo.Front.Api.Fenvera.Core
{
    /// <summary>
    /// OWIN start of the binding server (WebApp.Start&lt;Startup&gt;(BindingServerUrl)): the Web API
    /// routes of BindingController under /api/binding.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            app.UseWebApi(config);
        }
    }
}
