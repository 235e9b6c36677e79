using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Fenvera.Core.Api
{
    /// <summary>
    /// JSON over HTTP; a reply that is not a success status throws.
    /// </summary>
    public interface IHttpClientService
    {
        Task<TResponse> PostAsync<TRequest, TResponse>(string url, TRequest body, Dictionary<string, string> headers, bool logBody);

        Task<TResponse> GetAsync<TResponse>(string url, Dictionary<string, string> headers);
    }
}
