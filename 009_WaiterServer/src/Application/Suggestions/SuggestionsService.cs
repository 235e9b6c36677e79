/*
 * Loads suggestions, a map from string keys to lists of strings, from suggestions.json in the
 * plugin's data storage directory. A missing file or a JSON null yields an empty map, and the file
 * is read again on every call with no caching.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using WaiterServer.Application.DependencyInjection;

namespace WaiterServer.Application.Suggestions;

[Transient(typeof(ISuggestionsService))]
public class SuggestionsService(IPluginIntegrationService integrationService)
    : ISuggestionsService
{
    public async Task<Dictionary<string, List<string>>> GetSuggestions()
    {
        var suggestionsFilePath = GetSuggestionsFilePath();

        Dictionary<string, List<string>> suggestions;

        if (File.Exists(suggestionsFilePath))
        {
            suggestions = await ReadSuggestionsFromFile(suggestionsFilePath);
        }
        else
        {
            suggestions = new Dictionary<string, List<string>>();
        }

        return suggestions;
    }

    private string GetSuggestionsFilePath()
    {
        return Path.Combine(integrationService.GetDataStorageDirectoryPath(), "suggestions.json");
    }

    /// <summary>
    /// Malformed JSON makes DeserializeAsync throw, and that exception is not caught here, so it
    /// reaches the caller.
    /// </summary>
    private static async Task<Dictionary<string,List<string>>> ReadSuggestionsFromFile(string suggestionsFilePath)
    {
        using var fileStream = File.OpenRead(suggestionsFilePath);
        var suggestions = await JsonSerializer.DeserializeAsync<Dictionary<string, List<string>>>(fileStream)
            .ConfigureAwait(false);
        return suggestions ?? new Dictionary<string, List<string>>();
    }
}
