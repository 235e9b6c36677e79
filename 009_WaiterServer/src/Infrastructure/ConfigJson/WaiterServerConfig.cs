using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using Microsoft.Extensions.Configuration;
using Brarovo.Front.Api;
using Waiter.Shared;
using Waiter.Shared.Domain;
using Waiter.Shared.Enums;
using WaiterServer.Shared;

namespace WaiterServer.Infrastructure.ConfigJson
{
    public record WaiterServerConfig
    {
        /// <summary>
        /// Backing field for PriceCategoryId. It stays null until the getter first runs, and only
        /// then is the host terminal group's price category looked up.
        /// </summary>
        private Guid? _priceCategoryId;

        [NameInLog("Card on Entry")]
        public bool CardOnEntryEnabled { get; set; }

        [NameInLog("Checkin Reader Type")]
        public CheckinReaderType CheckinReaderType { get; set; }

        /// <summary>
        /// Not serialized to JSON. The file stores only Region, and setting Region rebuilds this
        /// object. The default comes from the current UI culture.
        /// </summary>
        [JsonIgnore]
        public RestaurantRegion RestaurantRegion { get; private set; } = new(CultureInfo.CurrentUICulture);

        /// <summary>
        /// Only lets older files that still have a "Culture" key load into Region. It has no
        /// getter, so it is never written back and disappears on the next SaveConfig.
        /// </summary>
        [Obsolete("Use Region")]
        public string Culture { init => Region = value; }

        [NameInLog("Region")]
        public string Region
        {
            // ReSharper disable once MemberCanBePrivate.Global
            get => RestaurantRegion.Culture.Name;
            // Every assignment creates a new RestaurantRegion, so an invalid culture name fails at
            // this point, during deserialization.
            set => RestaurantRegion = new RestaurantRegion(value);
        }

        [NameInLog("Default dish articul")]
        public string DefaultDishArticul { get; set; } = string.Empty;

        [NameInLog("Loyalty")]
        public Loyalty Loyalty { get; set; } = new();

        [NameInLog("Payment")]
        public Payment Payment { get; set; } = new();

        [NameInLog("Qr")]
        public QrConfiguration Qr { get; set; } = new();

        [NameInLog("Request estimated number of guests")]
        public bool RequestEstimatedNumberOfGuests { get; set; }

        public bool DoNotLeaveOrderAfterPrinting { get; set; }

        public string UriForWebViewInApp { get; set; }

        [NameInLog("Add order origin")]
        public bool AddOrderOrigin { get; set; }

        public bool ExternalOrdersFilterEnabled { get; set; }

        public Guid PriceCategoryId
        {
            // ReSharper disable once ConstantConditionalAccessQualifier
            // ReSharper disable once ConstantNullCoalescingCondition
            // getter must returns default id, even calling class doesn't have default constructor
            // and not sets Culture setting, because of JSON deserializer properties getter call (in SaveConfig method)
            get => _priceCategoryId ??=
                PluginContext.Operations.GetHostTerminalsGroup()?.PriceCategory?.Id ?? Guid.Empty;
            // An explicit value, including Guid.Empty, is stored and stops the lazy lookup from
            // the terminal group.
            set => _priceCategoryId = value;
        }

        [NameInLog("Print fiscal cheque by")]
        public FiscalizationMethod PrintFiscalChequeBy { get; set; }

        /// <summary>
        /// Addresses of the two mobile push services (NotificationEndpoint picks one by the platform build);
        /// by default the local push stand-in.
        /// </summary>
        public string MobileNotificationsHost { get; set; } = "http://127.0.0.1:8131";

        public string TalrodexMobileNotificationsHost { get; set; } = "http://127.0.0.1:8132";

        /// <summary>
        /// Appends information about current configuration
        /// </summary>
        public void AppendConfiguration(StringBuilder builder)
        {
            var properties = NameInLogAttribute.GetOrderedProperties(GetType());
            NameInLogAttribute.FormatProperties(this, properties, builder);
        }

        /// <summary>
        /// Checks config file existence and loads settings from file.
        /// Creates new config if it doesn't exist.
        /// Replaces current config with the default one when there is a problem reading it.
        /// </summary>
        /// <param name="builder">Builder to load config into.</param>
        public static void SetupConfig(IConfigurationBuilder builder)
        {
            // Only a JsonException leads to recovery. IO or access errors are passed up to the
            // caller.
            try
            {
                PluginContext.Log.Info("Config file path: " + PluginInfo.ConfigFileJson);
                // Clears existing sources so the JSON file is the only configuration source.
                builder.Sources.Clear();

                // Runs before AddJsonFile so the file exists and has every current property when
                // the configuration reads it.
                EnsureConfigExistsAndActualized();

                // The file is required, and reloadOnChange lets edits made while running reach the
                // configuration.
                builder.AddJsonFile(PluginInfo.ConfigFileJson, false, true);
            }
            catch (JsonException)
            {
                // Reached when reading or re-saving the schema throws JsonException. The damaged
                // file is moved aside, not deleted, and a default config is written in its place.
                ReplaceCorruptedConfig();
                builder.AddJsonFile(PluginInfo.ConfigFileJson, false, true);
            }
        }

        private static void EnsureConfigExistsAndActualized()
        {
            // Short-circuit order matters: IsEmptyConfigFilePresent opens the file, so it must
            // only run after the file is known to exist.
            if (!ConfigExists() || IsEmptyConfigFilePresent())
            {
                // New config will be filled with default values
                SaveConfig(new WaiterServerConfig());
                return;
            }

            // The round trip through deserialization adds new properties with their defaults and
            // drops keys the type no longer has.
            ActualizeConfigSchema();
        }

        public static bool ConfigExists() => File.Exists(PluginInfo.ConfigFileJson);

        private static void ActualizeConfigSchema()
        {
            // Read config and save it back to add new options
            // Propertes that were renamed or removed in the way will be lost
            var config = ReadConfig();
            // Serializing calls every getter, so PriceCategoryId is resolved from the host and
            // saved to the file.
            SaveConfig(config);
        }

        public static WaiterServerConfig ReadConfig()
        {
            using var configFileSteam = File.OpenRead(PluginInfo.ConfigFileJson);

            var jsonSerializerOptions = new JsonSerializerOptions();
            jsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());

            // Enums are read as names. A literal "null" document gives null, which SaveConfig
            // would then write back.
            return JsonSerializer.Deserialize<WaiterServerConfig>(configFileSteam, jsonSerializerOptions);
        }

        private static void ReplaceCorruptedConfig()
        {
            PluginContext.Log.Warn($"Config file is corrupted. Creating new one");
            // File.Move throws if the target already exists. Two corruptions within the same
            // second would give the same name.
            File.Move(PluginInfo.ConfigFileJson, GetCorruptedFilePath());
            SaveConfig(new WaiterServerConfig());
        }

        private static string GetCorruptedFilePath()
        {
            // Local time counted as seconds since 1970, used only to make the file name unique.
            // For example, 1700000000 gives WaiterServerConfig-corrupted-1700000000.json.
            var secondsFromEpochTime = (int) (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
            var corruptedFileName = $"WaiterServerConfig-corrupted-{secondsFromEpochTime}.json";
            var configsFolder = PluginContext.Integration.GetConfigsDirectoryPath();
            return Path.Combine(configsFolder, corruptedFileName);
        }

        /// <summary>
        /// Saves all settings to the file
        /// </summary>
        public static void SaveConfig(WaiterServerConfig config)
        {
            // File.Create truncates any existing file before writing. If serialization fails
            // partway, the file is left partial or empty, and the empty-file check handles that on
            // the next start.
            using var configFileSteam = File.Create(PluginInfo.ConfigFileJson);

            var jsonSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            };
            jsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());

            JsonSerializer.Serialize(configFileSteam, config, jsonSerializerOptions);
        }

        internal static bool IsEmptyConfigFilePresent()
        {
            using var configFileSteam = File.OpenRead(PluginInfo.ConfigFileJson);
            // Only a zero-byte file counts as empty. Whitespace or "{}" goes through normal
            // deserialization.
            var result = configFileSteam.Length == 0;
            if (result)
            {
                PluginContext.Log.Warn("Config file is empty. Replacing to default config.");
            }

            return result;
        }
    }
}
