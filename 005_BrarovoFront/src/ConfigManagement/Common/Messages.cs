/*
 * Data shapes for the plugin settings exchange, one class per message, each naming its module by
 * ModuleId: a settings request, a settings schema with its version and hash, settings tagged with
 * a schema hash, the state of applying settings, and settings pushed from the service.
 */
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ConfigManagement.Common
{
    /// <summary>get-settings: запрос настроек плагина.</summary>
    public sealed class GetPluginConfigurationMessage
    {
        public int ModuleId { get; set; }
    }

    /// <summary>update-settings-schema: схема настроек плагина.</summary>
    public sealed class UpdatePluginSettingsSchemaMessage
    {
        public int ModuleId { get; set; }
        public string PluginName { get; set; }
        public string Version { get; set; }
        public object Schema { get; set; }
        public string SchemaHash { get; set; }
    }

    /// <summary>update-settings: настройки плагина.</summary>
    public sealed class UpdatePluginSettingsMessage
    {
        public int ModuleId { get; set; }
        public string SchemaHash { get; set; }
        public object Config { get; set; }
    }

    /// <summary>settings-update-state: состояние применения настроек.</summary>
    public sealed class SettingsUpdateStateMessage
    {
        public int ModuleId { get; set; }
        public string State { get; set; }
        public UpdateStateContext Details { get; set; }
    }

    /// <summary>Настройки, присланные сервисом.</summary>
    public sealed class PushPluginConfigurationMessage
    {
        public int ModuleId { get; set; }
        public string SchemaHash { get; set; }
        public string Version { get; set; }
        public bool ForceRestart { get; set; }
        /// <summary>
        /// Unlike Schema and Config, which are typed as object, the pushed configuration is a
        /// Newtonsoft JObject, so its members can be read by name without a cast.
        /// </summary>
        public JObject Configuration { get; set; }
        public string OverwriteToken { get; set; }
    }
}
