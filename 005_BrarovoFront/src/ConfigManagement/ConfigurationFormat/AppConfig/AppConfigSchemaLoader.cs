/*
 * Builds a JSON schema describing a plugin's application settings, read from the configuration
 * file of the plugin's executable. TryLoad finds the applicationSettings group, walks its client
 * settings sections, and uses the first one whose name yields property metadata. That metadata
 * comes from MetadataLoader run through SandboxRunner with a serialized context. CreateSchema then
 * turns each property into a schema entry using the shared GeneratorSettings, adds integer ranges,
 * default values and scope, and fills titles and per-culture text through PopulateLocalization and
 * SpreadByWords.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Namotion.Reflection;
using NJsonSchema;
using NJsonSchema.Generation;
using NJsonSchema.Generation.TypeMappers;
using NJsonSchema.NewtonsoftJson.Generation;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement.Common;
using Brarovo.Front.ConfigManagement.Json;
using Brarovo.MetadataLoader.SandBox;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig
{
    internal static class AppConfigSchemaLoader
    {
        #region Static

        /// <summary>
        /// Splits an identifier into words: an upper-case letter followed by lower-case letters, a
        /// run of digits, or a run of lower-case letters, so "Timeout30Sec" gives "Timeout", "30",
        /// "Sec".
        /// </summary>
        private static readonly Regex PascalCaseWordsSplitRegex =
            new Regex(@"(\p{Lu}[\w-[_\p{Lu}\d]]*)|\d+|\p{Ll}+", RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Shared by every schema built here: enums are written as strings, property schemas are
        /// created as PluginConfigJsonSchemaProperty, and StringCollection maps to an array of
        /// strings.
        /// </summary>
        private static readonly JsonSchemaGeneratorSettings GeneratorSettings =
            new NewtonsoftJsonSchemaGeneratorSettings
                {
                    SerializerSettings = new Newtonsoft.Json.JsonSerializerSettings
                                             {
                                                 Converters =
                                                     new List<Newtonsoft.Json.JsonConverter>
                                                         {
                                                             new Newtonsoft.Json.Converters.StringEnumConverter
                                                                 (),
                                                             new DelegatedCreationConverter
                                                                 <PluginAppConfigProvider.
                                                                     PluginConfigJsonSchemaProperty>(() =>
                                                                     new PluginAppConfigProvider.
                                                                         PluginConfigJsonSchemaProperty())
                                                         }
                                             },
                    TypeMappers =
                    {
                        new PrimitiveTypeMapper(
                            typeof(System.Collections.Specialized.StringCollection),
                            s =>
                                {
                                    // The lambda runs only when a StringCollection is being
                                    // mapped, by which time GeneratorSettings has been assigned,
                                    // so the self-reference inside it is not null.
                                    s.Type = JsonObjectType.Array;
                                    s.Item =
                                        JsonSchema.FromType<string>(GeneratorSettings
                                            );
                                })
                    },
                    GenerateEnumMappingDescription = true,
                    FlattenInheritanceHierarchy = true,
                    ReflectionService = new PluginAppConfigProvider.CustomJsonReflectionService()
                };

        /// <summary>
        /// Returns true and a schema only for the first section whose metadata holds at least one
        /// property; later sections are not looked at. Returns false when the group is missing,
        /// holds no settings, or no section can be resolved.
        /// </summary>
        public static bool TryLoad(PluginDeploymentInfo info, out JsonSchema schema)
        {
            schema = null;

            var configuration = ConfigurationManager.OpenExeConfiguration(info.FilePath);
            // The cast yields null when the file has no applicationSettings group, which is
            // handled by the check below.
            var applicationSettings = (ConfigurationSectionGroup) configuration.SectionGroups["applicationSettings"];
            if (applicationSettings == null)
            {
                return false;
            }

            // Bails out early when none of the sections holds a single setting element.
            if (!applicationSettings
                    .Sections
                    .OfType<ClientSettingsSection>()
                    .SelectMany(sec => sec.Settings.OfType<SettingElement>()).ToArray().Any())
            {
                return false;
            }

            foreach (var sectionElement in applicationSettings.Sections.OfType<ClientSettingsSection>())
            {
                Trace.TraceInformation("Config section: " + sectionElement.SectionInformation.SectionName);

                var timer = Stopwatch.StartNew();
                // The section name is passed as the type name to load from the plugin assembly.
                var props = GetProps(sectionElement.SectionInformation.Name, info.FilePath);
                Trace.TraceInformation($"Settings metadata loaded in {timer.ElapsedMilliseconds} ms");
                // A section whose type gives no properties is skipped, and the next section is
                // tried.
                if (props == null || props.Length == 0)
                {
                    continue;
                }

                timer.Restart();
                schema = CreateSchema(sectionElement.SectionInformation.Name, props);
                Trace.TraceInformation($"Schema generation completed in {timer.ElapsedMilliseconds} ms");

                return true;
            }

            // Reached only when settings exist but no section produced any properties.
            Trace.TraceError("Application settings section is defined in " + configuration.FilePath +
                             " file but target object can not be resolved.");

            return false;
        }

        /// <summary>
        /// Blocks on the async sandbox call. Returns null if the sandbox result is not
        /// AppConfigSettingsMetadata.
        /// </summary>
        private static PluginConfigurationPropertyDefinition[] GetProps(string targetType, string assemblyPath)
        {
            var result =
                        SandboxRunner.ExecuteMetadataLoaderAsync<MetadataLoader>(
                            MetadataLoader.Context.GetSerializedContext(targetType, assemblyPath))
                            .GetAwaiter().GetResult();
                return (result as AppConfigSettingsMetadata)?.Settings;
        }

        #endregion

        #region Private

        /// <summary>
        /// Properties are written into the root object schema keyed by name, and the x-localization
        /// extension refers to the same dictionary that PopulateLocalization fills in. The finished
        /// schema therefore carries every culture's texts.
        /// </summary>
        private static JsonSchema CreateSchema(string id, IEnumerable<PluginConfigurationPropertyDefinition> propertyMetadata)
        {
            var localization =
                new Dictionary<CultureInfo, Dictionary<string, string>>();

            var schema = new JsonSchema
                         {
                             Id = id,
                             Type = JsonObjectType.Object,
                             ExtensionData =
                                 new Dictionary<string, object>
                                     {
                                         {
                                             "x-localization",
                                             localization
                                         }
                                     }
                         };

            // The resolver is bound to the root schema so that definitions referenced by property
            // schemas are collected there.
            var resolver = new JsonSchemaResolver(schema, GeneratorSettings);
            var generator = new JsonSchemaGenerator(GeneratorSettings);

            // Assemblies whose name starts with Brarovo.Front.Api are left out. The calling and
            // executing assemblies are added at the end, so the other loaded assemblies are
            // searched before them.
            var probingAssemblies =
                AppDomain.CurrentDomain.GetAssemblies().Where(
                    assembly => !assembly.GetName().Name.StartsWith("Brarovo.Front.Api")).Concat(new[]
                                                                                                   {
                                                                                                       Assembly.
                                                                                                           GetCallingAssembly
                                                                                                           (),
                                                                                                       Assembly.
                                                                                                           GetExecutingAssembly
                                                                                                           ()
                                                                                                   }).ToArray();

            foreach (var prop in propertyMetadata)
            {
                // The type resolver ignores any assembly named in the type string and returns the
                // first probing assembly that defines the type name; ignoreCase is the inverse of
                // caseSensitive.
                var type = Type.GetType(prop.Type, null,
                    (_, typeName, caseSensitive) =>
                        probingAssemblies.Select(assembly => assembly.GetType(typeName, false, !caseSensitive))
                            .
                            FirstOrDefault(candidate => candidate != null));

                // A property whose type cannot be found gets no entry in the schema.
                if (type == null)
                {
                    continue;
                }

                var attributes = prop.Attributes.AsEnumerable();

                // Numeric types that expose static MinValue and MaxValue fields, such as int, get
                // those values as a Range. double and float are excluded because their limits cannot be
                // turned into a decimal range.
                var typeCode = Type.GetTypeCode(type);
                // The TypeCode span SByte through Decimal leaves out Char and Boolean. For int
                // this gives a decimal Range of -2147483648 to 2147483647.
                if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal &&
                    type != typeof(double) && type != typeof(float))
                {
                    var add =
                        new System.ComponentModel.DataAnnotations.RangeAttribute(typeof(decimal),
                            type.GetField("MinValue")?.GetValue(null).ToString(),
                            type.GetField("MaxValue")?.GetValue(null).ToString());

                    // For an enum, GetTypeCode reports the underlying integer code, but an enum
                    // without MinValue/MaxValue members gives null bounds, so no range is added.
                    if (add.Minimum != null && add.Maximum != null)
                    {
                        attributes = attributes.Append(add);
                    }
                }

                var contextualType = type.ToContextualType(attributes);
                // The attributes, including any added Range, travel with the contextual type, so
                // annotations can later be read from it.
                var item = generator.Generate<PluginAppConfigProvider.PluginConfigJsonSchemaProperty>(contextualType, resolver);

                schema.Properties[prop.Name] = item;
                // RuntimeType keeps the type string exactly as given in the metadata, not the
                // resolved type's name.
                item.RuntimeType = prop.Type;
                item.IsGlobal = prop.Has<ApplicationScopedSettingAttribute>();
                // The default is stored as a typed value, not as the raw serialized text, so "5"
                // for an int becomes 5.
                item.Default = GetDefaultAsObject(type, prop.Get<DefaultSettingValueAttribute>()?.Value);

                var memberDescription = GeneratorSettings.ReflectionService.GetDescription(contextualType, GeneratorSettings);
                // Applies data annotations, such as the added Range, to the generated property
                // schema.
                generator.ApplyDataAnnotations(item, memberDescription);

                PopulateLocalization(prop.Display, item, localization);
            }

            return schema;
        }

        /// <summary>
        /// With no localization data, the title is made from the property name. With one culture,
        /// the title and description are written in directly. With several cultures, the title and
        /// description become keys into the shared per-culture dictionary.
        /// </summary>
        private static void PopulateLocalization(IReadOnlyDictionary<CultureInfo, PluginConfigurationPropertyDefinition.LocalizationData> memberLocalizationMap, JsonSchemaProperty prop, Dictionary<CultureInfo, Dictionary<string, string>> localization)
        {
            if (memberLocalizationMap.Count == 0)
            {
                prop.Title = SpreadByWords(prop.Name);
                return;
            }

            if (memberLocalizationMap.Count == 1)
            {
                var localizationData = memberLocalizationMap.First();
                prop.Title = localizationData.Value.Name ?? SpreadByWords(prop.Name);
                prop.Description = localizationData.Value.Description;
            }
            else
            {
                foreach (var pair in memberLocalizationMap)
                {
                    Dictionary<string, string> cultureInfo;
                    if (!localization.TryGetValue(pair.Key, out cultureInfo))
                    {
                        cultureInfo = new Dictionary<string, string>();
                        localization[pair.Key] = cultureInfo;
                    }

                    if (!string.IsNullOrWhiteSpace(pair.Value.Name))
                    {
                        // If Title already has a value, that value is reused as the key; otherwise
                        // a placeholder such as "@property.MaxRetries.title" is used, and each
                        // culture maps that key to its own text.
                        prop.Title = prop.Title ?? $"@property.{prop.Name}.title";
                        cultureInfo[prop.Title] = pair.Value.Name;
                    }

                    if (!string.IsNullOrWhiteSpace(pair.Value.Description))
                    {
                        prop.Description = prop.Description ?? $"@property.{prop.Name}.description";
                        cultureInfo[prop.Description] = pair.Value.Description;
                    }
                }
            }
        }

        /// <summary>
        /// "MaxRetryCount" becomes "Max Retry Count". Input with no matches, such as "___", is
        /// returned unchanged.
        /// </summary>
        private static string SpreadByWords(string value)
        {
            if (value == null)
            {
                return null;
            }

            var matches = PascalCaseWordsSplitRegex.Matches(value);
            if (matches.Count > 0)
            {
                return string.Join(" ", matches.OfType<Match>().Select(match => match.Value));
            }

            return value;
        }

        /// <summary>
        /// String is chosen only when the type's TypeConverter can convert both to and from string;
        /// otherwise Xml is used.
        /// </summary>
        private static SettingsSerializeAs GetSerializeAs(Type type)
        {
            var converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)))
            {
                return SettingsSerializeAs.String;
            }
            return SettingsSerializeAs.Xml;
        }

        /// <summary>
        /// Deserializes the default through a throwaway SettingsProperty, so the conversion follows
        /// the same SerializeAs choice as GetSerializeAs.
        /// </summary>
        private static object GetDefaultAsObject(Type type, object serializedDefault)
        {
            var tempSetting = new SettingsProperty(string.Empty)
                              {
                                  PropertyType = type,
                                  DefaultValue = serializedDefault,
                                  SerializeAs = GetSerializeAs(type)
                              };

            return new SettingsPropertyValue(tempSetting).PropertyValue;
        }

        #endregion
    }
}
