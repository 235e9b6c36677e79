/*
 * Exposes banquet start over HTTP: a GET to start under api/v1/banquets/{banquetId} parses the id
 * as a Guid.
 */
using System;
using WaiterServer.Application.WebApi.Modules;

namespace WaiterServer.Application.WebApi.V1.Banquets
{
    public class BanquetModuleV1 : SecureNancyModule<BanquetControllerV1>
    {
        public BanquetModuleV1(IServiceProvider services) : base(services, "api/v1/banquets/{banquetId}")
        {
            Get["start", true] = (p, ct) => HandleRequest(x => x.StartBanquet(new Guid(p.banquetId)));
        }
    }
}
