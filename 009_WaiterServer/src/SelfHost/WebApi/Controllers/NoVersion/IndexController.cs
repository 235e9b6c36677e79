/*
 * Anonymous route at the server root. It returns a small HTML page saying the service is running
 * and linking to the web admin on port 8100 at the same host. The page also shows the plugin and
 * front versions from PluginInfo.
 */
using Arbus.Network.Extensions;
using Microsoft.Owin;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using WaiterServer.Infrastructure;

namespace WaiterServer.SelfHost.WebApi.Controllers.NoVersion
{
    [AllowAnonymous]
    public class IndexController : RestApiController
    {
        [HttpGet]
        [Route("")]
        public IHttpActionResult Get()
        {
            var uriBuilder = new UriBuilder(Request.RequestUri)
            {
                Host = GetHostWithoutPort(ActionContext.Request.GetOwinContext()),
                Port = 8100
            };
            var responseMessage = Request.CreateResponse(HttpStatusCode.OK);
            responseMessage.Content = new StringContent("<!DOCTYPE html>"
               + "<head>"
               + @"<meta charset=""UTF-8"" />"
               + "<title>WaiterServer</title>"
               + "</head>"
               + "<body>"
               + "  <h1>Waiter is Working</h1>"
               + "<p>For security reasons Web Admin has been moved to 8100 port.</p>"
               + $"<a href=\"{uriBuilder.Uri}\" target=\"_blank\">Open Web Admin</a>" +
               "<p>"
               + "<br>"
               + $"Plugin Version: <b>{ PluginInfo.Version}</b>"
               + $"<br>Front Version: <b>{ PluginInfo.FrontVersion}</b>"
               + "</body></html>", Encoding.UTF8, "text/html");
            return ResponseMessage(responseMessage);
        }
        /// <summary>
        /// The Host header may carry a port. Keeping the text before the first colon turns
        /// "pos-host:9042" into "pos-host".
        /// </summary>
        private static string GetHostWithoutPort(IOwinContext owinContext)
        {
            return owinContext.Request.Host.Value.Split(':')[0];
        }
    }
}
