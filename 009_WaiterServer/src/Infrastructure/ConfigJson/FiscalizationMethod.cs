/*
 * Two values naming who fiscalizes: by cashier or by waiter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WaiterServer.Infrastructure.ConfigJson
{
    public enum FiscalizationMethod
    {
        ByCashier,
        ByWaiter
    }
}
