/*
 * Contract for reading suggestion lists keyed by string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WaiterServer.Application.Suggestions;

public interface ISuggestionsService
{
    Task<Dictionary<string, List<string>>> GetSuggestions();
}
