using System.IO;
using System.Text.Json;

namespace FoodPairings.Services
{
    /// <summary>Reads and writes one plain JSON file; a missing file reads as a new value.</summary>
    internal static class JsonFile
    {
        public static T Load<T>(string path) where T : new()
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public static void Save<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }
    }
}
