/*
 * Shared static ILogger slot; it is null until something assigns it.
 */
using Microsoft.Extensions.Logging;

namespace Brarovo.Front.Api.Fenvera.Core
{
    public class StaticLogger
    {
        public static ILogger Logger { get; set; }
    }
}
