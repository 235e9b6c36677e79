// Stands in for the Arbus.Network HTTP client library (not served by any registry): the RFC 7807
// problem details body and the timeout exception.
namespace Arbus.Network
{
    public class ProblemDetails
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public int? Status { get; set; }
        public string Detail { get; set; }
        public string Instance { get; set; }
        public IDictionary<string, object> Extensions { get; set; } = new Dictionary<string, object>();
    }
}

namespace Arbus.Network.Exceptions
{
    public class HttpTimeoutException : Exception
    {
        public HttpTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
