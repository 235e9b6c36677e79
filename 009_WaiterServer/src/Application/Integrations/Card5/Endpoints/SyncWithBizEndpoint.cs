/*
 * Posts to v1/posConfiguration/forceSynchronize without overriding the request body and without a
 * typed result, allowing two seconds.
 */
using System;
using System.Net.Http;
using Arbus.Network;

namespace WaiterServer.Application.Integrations.Card5.Endpoints;

/// <summary>
/// Принудительная синхронизация конфигурации кассы
/// </summary>
public class SyncWithBizEndpoint : ApiEndpoint
{
    public override TimeSpan Timeout => TimeSpan.FromSeconds(2);

    public SyncWithBizEndpoint()
        : base(HttpMethod.Post, "v1/posConfiguration/forceSynchronize") { }
}
