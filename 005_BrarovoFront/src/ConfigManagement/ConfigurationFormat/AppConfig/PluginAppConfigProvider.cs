using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NJsonSchema;
using NJsonSchema.Generation;
using NJsonSchema.NewtonsoftJson.Generation;
using NJsonSchema.Validation;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig
{
	/// <summary>
	/// Plugin configuration based on App.config.
	/// This class relies on app.config mechanism and doesn't apply changes directly to file system, but to memory structures.
	/// </summary>
	public class PluginAppConfigProvider : IPluginConfigurationProvider
	{
		private readonly string targetConfigPath;
		private readonly string baseConfigPath;
		private readonly string settingsTypeName;
		private readonly JsonSchema schema;

		/// <summary>
		/// Candidate types for resolving an "x-type" name that Type.GetType cannot find, built once
		/// on first use. Only loaded, non-dynamic assemblies' exported, concrete, non-static,
		/// non-delegate types with a parameterless constructor qualify; assemblies loaded later are
		/// never seen.
		/// </summary>
		private static readonly Lazy<IReadOnlyCollection<Type>> PossibleTypes = new Lazy<IReadOnlyCollection<Type>>(() =>
			AppDomain.CurrentDomain
				.GetAssemblies()
				.Where(asm => !asm.IsDynamic)
				.SelectMany(asm => asm.ExportedTypes)
				.Where(type =>
					!type.IsInterface &&
					!type.IsAbstract &&
					!(type.IsAbstract && type.IsSealed) &&
					!typeof(Delegate).IsAssignableFrom(type) &&
					type.GetConstructors().Any(info => info.GetParameters().Length == 0)
				)
				.ToList()
		);

		public PluginAppConfigProvider(JsonSchema schema, string targetConfigPath, string baseConfigPath)
		{
			this.schema = schema ?? throw new ArgumentNullException(nameof(schema));
			this.targetConfigPath = targetConfigPath ?? throw new ArgumentNullException(nameof(targetConfigPath));
			this.baseConfigPath = baseConfigPath ?? throw new ArgumentNullException(nameof(baseConfigPath));

			// The schema Id becomes the settings group name, so it decides which
			// applicationSettings/userSettings section is read and written.
			settingsTypeName = schema.Id ?? throw new InvalidDataException("Schema Id not specified");
		}

		public JsonSchema GetSchema()
		{
			return schema;
		}

		/// <summary>
		/// Returns one JSON member per setting that could be built from the schema; properties
		/// whose setting creation failed are left out.
		/// </summary>
		public JObject GetConfiguration()
		{
			var settings = GetPluginSettings();
			var result = new JObject();

			foreach (SettingsProperty property in settings.Properties)
			{
				var value = settings[property.Name];
				// Spcecial handling for null values.
				// JObject.FromObject(null) gives an JObject instance (JSON value "{}") with a type 'Object' instead of a value 'null' with a type 'Null'.
				JToken json = value == null ? null : JToken.FromObject(value);
				result.Add(property.Name, json);
			}

			return result;
		}

		/// <summary>
		/// Validation errors are collected but do not stop processing; they are thrown only
		/// together with a per-key failure. Returns true only when at least one value differed and
		/// was saved.
		/// </summary>
		public bool Apply(JObject configuration)
		{
			Trace.TraceInformation("Start applying new settings");
			
			var exceptions = new List<Exception>();

			var validationErrors = schema.Validate(configuration);
			if (validationErrors.Count == 0)
			{
				Trace.TraceInformation("Configuration data passed schema validation");
			}
			foreach (var validationError in validationErrors)
			{
				var errorMessage = $"Json validation error: {validationError}, at [{validationError.LineNumber}, {validationError.LinePosition}]";
				Trace.TraceError(errorMessage);
				exceptions.Add(new ValidationException(errorMessage));
			}

			var settings = GetPluginSettings();

			bool settingsSaved = false;
			bool anyErrorOccured = false;

			// apply options directly only to user scoped options (if disk options present) or to original options stored in memory otherwise
			foreach (var pair in configuration)
			{
				try
				{
					// Indexing first forces the provider to load values, so PropertyValues holds
					// the current value to compare against. A key missing from the settings throws
					// here and is collected.
					var value = settings[pair.Key];
					var propertyValue = settings.PropertyValues[pair.Key];
					// pair.Value == null => value == null
					var newValue = pair.Value?.ToObject(propertyValue.Property.PropertyType);
					// PropertyValue is public so using getter/setter to alter internal state. PropertyValue is faster than SetPropertyValue
					// PropertyValue as string setter is broken. It encodes xml as unicode and stores, but attempts to read the decode
					bool valueChanged;
					// Collections are compared element by element because two deserialized
					// instances are never reference-equal, which would mark every list as changed.
					if (typeof(IEnumerable).IsAssignableFrom(propertyValue.Property.PropertyType))
					{
						valueChanged = !SequenceEqual((IEnumerable)value, (IEnumerable)newValue);
					}
					else
					{
						valueChanged = !Equals(value, newValue);
					}
					if (valueChanged)
					{
						// Setting PropertyValue marks the value dirty, which is what makes the
						// provider write it on Save.
						propertyValue.PropertyValue = newValue;
						settingsSaved = true;
					}
				}
				catch (Exception exc)
				{
					exceptions.Add(exc);
					anyErrorOccured = true;
				}
			}

			// Throw exception if error occured while validating.
			// If settings were not saved then next apply will produce the same error and will continue trying
			if (anyErrorOccured)
			{
				throw new AggregateException(exceptions);
			}

			// This is where all app.config magic is located
			// Saves user scoped settings, actual file is not applied here
			if (settingsSaved)
			{
				// Save runs only when something changed, which keeps the file and its last write
				// time, and so the fingerprint, unchanged on a no-op apply.
				settings.Save();
			}

			Trace.TraceInformation("End applying new settings");

			return settingsSaved;
		}

		/// <summary>
		/// The target file wins over the base file; when neither exists the fingerprint is empty.
		/// The "u" format has one-second resolution, so two writes within the same second give the
		/// same value.
		/// </summary>
		public string GetFingerprint()
		{
			var actualPath = File.Exists(targetConfigPath) ? targetConfigPath : File.Exists(baseConfigPath) ? baseConfigPath : null;
			if (actualPath == null)
			{
				return String.Empty;
			}
			return File.GetLastWriteTimeUtc(actualPath).ToString("u");
		}

		/// <summary>
		/// Compares in order with Equals on each element; both null counts as equal, one null as
		/// different, and differing lengths as different. A null element in the first sequence
		/// throws.
		/// </summary>
		private static bool SequenceEqual(IEnumerable first, IEnumerable second)
		{
			if (first == null || second == null)
			{
				return first == second;
			}
			var enumerator2 = second.GetEnumerator();
			foreach (object first1 in first)
			{
				if (!enumerator2.MoveNext() || !first1.Equals(enumerator2.Current))
				{
					return false;
				}
			}
			return !enumerator2.MoveNext();
		}

		/// <summary>
		/// Builds a fresh settings object on each call, so every read and apply reloads from disk.
		/// A schema property that fails to convert is logged and skipped, not thrown.
		/// </summary>
		private PluginSettings GetPluginSettings()
		{
			return new PluginSettings(targetConfigPath, baseConfigPath, settingsTypeName, schema.Properties.Values
				.Select(property =>
				{
					try
					{
						return CreateSetting(property);
					}
					catch (Exception exc)
					{
						Trace.TraceError($"Error occurred while processing '{property.Name}' property schema: {exc}");
					}
					return null;
				})
				.Where(p => p != null)
				.ToList()
			);
		}

		#region Special schema properties

		public class PluginConfigJsonSchemaProperty : JsonSchemaProperty
		{
			[JsonProperty(Order = 1000, PropertyName = "x-type")]
			public string RuntimeType { get; set; }

			[JsonProperty(Order = 1001, PropertyName = "x-global")]
			public bool IsGlobal { get; set; }
		}

		public class CustomJsonReflectionService : NewtonsoftJsonReflectionService
		{
			protected override JsonTypeDescription GetDescription(Namotion.Reflection.ContextualType contextualType,
				NewtonsoftJsonSchemaGeneratorSettings settings, Type originalType, bool isNullable,
				ReferenceTypeNullHandling defaultReferenceTypeNullHandling)
			{
				// sbyte is mapped to an integer schema with format "sbyte"; all other types use
				// the default description.
				return contextualType.Type == typeof(sbyte)
					? JsonTypeDescription.Create(contextualType, JsonObjectType.Integer, contextualType.IsNullableType, "sbyte")
					: base.GetDescription(contextualType, settings, originalType, isNullable, defaultReferenceTypeNullHandling);
			}
		}

		#endregion Special schema properties

		#region Reflection-based plugin settings creation

		private static SettingsProperty CreateSetting(JsonSchemaProperty def)
		{
			// The cast requires that the schema was deserialized with this property subclass;
			// otherwise it throws and the property is skipped by the caller.
			var typedDef = (PluginConfigJsonSchemaProperty) def;
			var runtimeType = typedDef.RuntimeType;

			// "x-global" true makes an application-scoped setting, otherwise user-scoped; the
			// scope picks which section group is read and written.
			var settingAttribute = typedDef.IsGlobal
				? (SettingAttribute) new ApplicationScopedSettingAttribute()
				: new UserScopedSettingAttribute();

			// Add here all special settings.
			// Settings here must be specified by using SpecialSettingAttribute SpecialSetting property instead of pseudo-type name.
			// In general special setting is just a type customization
			// that specified by 2nd argument of SettingsProperty class constructor.
			// Type used for special settings is null and DefaultValue is string.Empty by default.
			var special =
				runtimeType == "(ConnectionString)" ? (SpecialSetting?) SpecialSetting.ConnectionString :
				runtimeType == "(WebServiceUrl)" ?	(SpecialSetting?) SpecialSetting.WebServiceUrl :
				null;

			// Special settings are stored as strings. Other names are tried first as
			// assembly-qualified, then matched by full name against the candidate types.
			var type = special == null
				? (Type.GetType(runtimeType)
				   ?? Type.GetType(runtimeType, null, (_, s, __) => PossibleTypes.Value.FirstOrDefault(t => t.FullName?.Equals(s) == true)))
				: typeof(string);

			if (type == null)
			{
				throw new NotSupportedException();
			}

			var setting = new SettingsProperty(def.Name)
			{
				PropertyType = type,
				// Plugin properties shouldn't be changed anywhere except of application settings file
				IsReadOnly = false,
				DefaultValue = ConvertValue(def.Default, type),
				Attributes = { { settingAttribute.GetType(), settingAttribute } },
			};

			// Types whose converter goes both ways to string are stored as text, everything else
			// as XML.
			setting.SerializeAs = GetSerializeAs(setting.PropertyType);
			setting.Attributes.Add(
				typeof(SettingsSerializeAsAttribute),
				new SettingsSerializeAsAttribute(setting.SerializeAs));

			// Mark property as a special one
			if (special != null)
			{
				setting.Attributes.Add(
					typeof(SpecialSettingAttribute),
					new SpecialSettingAttribute(special.Value));
			}

			return setting;
		}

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
		/// Turns a schema default into the setting type. Returns null when nothing applies, so the
		/// default is simply absent rather than an error.
		/// </summary>
		private static object ConvertValue(object value, Type targetType)
		{
			if (value == null || targetType == null)
			{
				return null;
			}
			if (value.GetType() == targetType)
			{
				return value;
			}
			// Covers JSON numbers read as long or double whose setting type is another primitive,
			// for example 5L to int 5.
			if (targetType.IsPrimitive && value.GetType().IsPrimitive)
			{
				return Convert.ChangeType(value, targetType);
			}
			if (value is JToken json)
			{
				return json.ToObject(targetType);
			}
			var convertor = TypeDescriptor.GetConverter(targetType);
			if (convertor.CanConvertFrom(value.GetType()))
			{
				return convertor.ConvertFrom(value);
			}
			convertor = TypeDescriptor.GetConverter(value.GetType());
			if (convertor.CanConvertTo(targetType))
			{
				return convertor.ConvertTo(value, targetType);
			}
			return null;
		}
		
		#endregion Reflection-based plugin settings creation

		#region Plugin settings class and supporting code

		//  This weird construct is a compromise between App.config centric paradigm and in-memory xml representation of that file.
		//	Settings are fetched and applied via App.Config paradigm. If any change is detected we apply it in-memory
		//	using memoized settings and serialize all of them to have the same decision logic (changed-configuration saving)
		//	even if no settings were changed.

		/// <summary>
		/// An app config settings class, which is auto-generated from json schema specification
		/// </summary>
		public sealed class PluginSettings : ApplicationSettingsBase
		{
			private readonly string pluginConfigurationTypeName;
			private readonly PluginSettingsProvider provider = new PluginSettingsProvider();

			public PluginSettings(string path, string fallbackConfigFilePath, string decoratedConfigurationTypeName, IEnumerable<SettingsProperty> items)
			{
				// This makes possible to access properties through app.config
				pluginConfigurationTypeName = decoratedConfigurationTypeName;

				// initialize provider
				provider.Initialize(null, null);

				foreach (SettingsProperty property in items)
				{
					Properties.Add(property);
				}

				// initialize settings
				provider.Apply(this, path, fallbackConfigFilePath);
			}

			// This is for dynamic substitution for our primary settings file via app.config indirection. If not applied can't work.
			public override SettingsContext Context
			{
				get
				{
					EnsureInit();
					return base.Context;
				}
			}

			// This is for dynamic substitution for our primary settings file via app.config indirection. If not applied can't work.
			public override SettingsProviderCollection Providers
			{
				get
				{
					EnsureInit();
					return base.Providers;
				}
			}

			/// <summary>
			/// Runs on every Context or Providers access so the group name and this provider are
			/// present before the base class reads or writes values.
			/// </summary>
			private void EnsureInit()
			{
				base.Context["GroupName"] = pluginConfigurationTypeName;
				var providers = base.Providers;
				//	Plugin settings provider shouldn't be the only settings provider.
				//	Providers collection has strange behavior: we can't initialize it using app.config external source
				//	(the one that should work by invoking externalSource() configSource system) because this colleciton is
				//	sealed, so we can't do initial assigning through the constructor. We can't do assignment as a settings property value
				//	because it is readonly too, so we have to disable providers init state and avoid additional calls to
				//	set_Providers() at all. This cause us to create additional provider for every settings class instantiation.
				//	The dirty side-effect of this is loosing of settings properties support for standard (System.Configuration.LocalFileSettingsProvider)
				//	settings provider. See SettingsProviderCollection() implementation and SettingsBase.Initialize() / SettingsBase.EnsureInit() methods.
				//	Issues like this are one more drawback of default mechanisms and the source of reasons why people love to reinvent wheels when
				//	it comes to configuration/settings handling.
				if (provider.Name != null && providers[provider.Name] == null)
				{
					providers.Add(provider);
				}
			}
		}
		#endregion Plugin settings class and supporting code
	}

	#region Dynamic routed settings provider

	/// <summary>
	/// Dynamic settings provider allows dynamic routing and substitution of application settings source.
	/// Default SettingsProvider can't do this because of its internal machinery implementations. Invoking
	/// Initialize() method as well as passing any parameters can't change target application settings source.
	/// <para> 
	/// The only way to change the target source is by natively implementing SettingsProvider class.
	/// </para>
	/// In most cases you can configure the provider in config file or just inject it as provider source for needed settings.
	/// </summary>
	internal sealed class PluginSettingsProvider : SettingsProvider
	{
		private const string ApplicationSettingsGroupName = "applicationSettings";
		private const string UserSettingsGroupName = "userSettings";
		private const string ApplicationSettingsGroupPrefix = "applicationSettings/";
		private const string UserSettingsGroupPrefix = "userSettings/";

		#region XML permanence implementation

		private XmlEscaper Escaper { get; } = new XmlEscaper();

		private sealed class XmlEscaper
		{
			private readonly XmlElement tempElement;

			internal XmlEscaper()
			{
				var document = new XmlDocument();
				tempElement = document.CreateElement("temp");
			}

			internal string Escape(string xmlString)
			{
				if (string.IsNullOrEmpty(xmlString))
					return xmlString;

				tempElement.InnerText = xmlString;
				return tempElement.InnerXml;
			}

			internal string Unescape(string escapedString)
			{
				if (string.IsNullOrEmpty(escapedString))
					return escapedString;

				tempElement.InnerXml = escapedString;
				return tempElement.InnerText;
			}
		}
		#endregion

		/// <summary>
		/// Applies provider to settings object
		/// </summary>
		/// <param name="settings">app config settings</param>
		/// <param name="activeConfigFile">Config file path to be active</param>
		/// <param name="fallbackConfigFile">Config file path to be default</param>
		public bool Apply(ApplicationSettingsBase settings, string activeConfigFile, string fallbackConfigFile)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}
			if (activeConfigFile == null)
			{
				throw new ArgumentNullException(nameof(activeConfigFile));
			}
			if (fallbackConfigFile == null)
			{
				throw new ArgumentNullException(nameof(fallbackConfigFile));
			}

			// Provider has been already applied
			if (settings.GetType().GetCustomAttribute<SettingsProviderAttribute>() != null)
			{
				return false;
			}

			SettingsProvider localProvider = settings.Providers[Name];

			// If provider wasn't registered then register it...
			if (localProvider == null)
			{
				localProvider = this;
				settings.Providers.Add(localProvider);
			}

			// pass config file path to context for custom provider to access
			// this is safe as this information is already available
			// to custom provider through settings system initialization
			settings.Context[ConfigurationContextPropertyNames.BaseConfigFilePath] = fallbackConfigFile;
			settings.Context[ConfigurationContextPropertyNames.TargetConfigFilePath] = activeConfigFile;

			bool applied = false;
			// assign the provider to the settings because any fetches
			// are still referring to the old provider
			foreach (SettingsProperty setting in settings.Properties)
				{
				var settingsProperty = settings.GetType().GetProperty(setting.Name, setting.PropertyType);
				// Properties declared on the class with their own provider attribute keep that
				// provider; all schema-built properties have no CLR property and get this one.
				if (settingsProperty?.GetCustomAttribute<SettingsProviderAttribute>(false) == null)
				{
					setting.Provider = localProvider;
					applied = true;
				}
			}

			// force load of data through new provider
			settings.Reload();

			return applied;
		}

		#region Provider specific implementation

		public override void Initialize(string name, NameValueCollection values)
		{
			if (string.IsNullOrEmpty(name))
			{
				name = "PluginSettingsProvider";
			}
			base.Initialize(name, values);
		}

		/// <summary>
		/// Application name
		/// </summary>
		public override string ApplicationName { get; set; }

		/// <summary>
		/// This method injects new configuration file dynamically to the execution process.
		/// Nowhere else this file path can be substituted because there is only one
		/// entry point where the settings are sequentially fetched from app.config source file and assigned to the settings members
		/// </summary>
		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties)
		{
			SettingsPropertyValueCollection result = new SettingsPropertyValueCollection();

			// get application settings section
			string sectionName = GetSectionName(context);

			// read settings from user scoped settings in current config file first
			string targetConfigFile = context.GetAsString(ConfigurationContextPropertyNames.TargetConfigFilePath);
			string fallbackConfigFile = context.GetAsString(ConfigurationContextPropertyNames.BaseConfigFilePath);

			SettingsPropertyValueCollection settingValues =
				GetSettingValuesFromFile(targetConfigFile, fallbackConfigFile, sectionName, userScoped: false, properties);
			SettingsPropertyValueCollection userSettingValues =
				GetSettingValuesFromFile(targetConfigFile, fallbackConfigFile, sectionName, userScoped: true, properties);

			// read connection strings
			var connectionStrings = ReadConnectionStringsFromFile(targetConfigFile);

			// merge settings
			foreach (SettingsProperty setting in properties)
			{
				string name = setting.Name;
				var settingValue = new SettingsPropertyValue(setting);

				SpecialSettingAttribute specialSettingAttribute = setting.Attributes[typeof(SpecialSettingAttribute)] as SpecialSettingAttribute;
				// Connection strings are read only from the target file's connectionStrings, keyed
				// "section.name", falling back to the default and then to an empty string.
				if (specialSettingAttribute?.SpecialSetting == SpecialSetting.ConnectionString)
				{
					string key = sectionName + "." + name;
					settingValue.PropertyValue = connectionStrings?[key]?.ConnectionString ?? setting.DefaultValue as string ?? string.Empty;
					settingValue.IsDirty = false;
					result.Add(settingValue);
				}
				else
				{
					// Each scope reads only its own section group, so a value written under the
					// other scope is not seen.
					var values = IsUserSetting(setting) ? userSettingValues : settingValues;

					if (values[name] != null)
					{
						settingValue.SerializedValue = values[name].SerializedValue;
					}
					else
					{
						if (setting.DefaultValue != null)
						{
							settingValue.SerializedValue = setting.DefaultValue;
						}
						else
						{
							// this has set code in it to replace with an empty string
							settingValue.PropertyValue = null;
						}
					}

					// Freshly loaded values are not dirty, so a Save without changes writes
					// nothing.
					settingValue.IsDirty = false;
					result.Add(settingValue);
				}
			}

			return result;
		}

		/// <summary>
		/// Sets property values to the property values to the underlying application config file
		/// </summary>
		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
		{
			// Here we save all changes of app settings to file system.
			// There're 2 types of values: user scoped and application scoped.
			// In this implementation we save only user scoped value. Other ones should be marked
			// Any value stored in an application config is a default value stored in memory
			// external agents can read values from the given application config file

			string targetConfigFile = context.GetAsString(ConfigurationContextPropertyNames.TargetConfigFilePath);

			// get application settings section
			string sectionName = GetSectionName(context);

			var newUserSettings = new Dictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)>();
			var newSettings = new Dictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)>();
			var newConnectionStrings = new Dictionary<string, string>();
			foreach (SettingsPropertyValue value in values)
			{
				if (value.IsDirty)
				{
					var setting = value.Property;
					var isUserScoped = IsUserSetting(setting);
					var serializedValue = (
						SerializeAs: setting.SerializeAs,
						ValueXml: SerializeToXmlElement(setting, value)
					);
					var specialSettingAttribute = setting.Attributes[typeof(SpecialSettingAttribute)] as SpecialSettingAttribute;
					if (specialSettingAttribute?.SpecialSetting == SpecialSetting.ConnectionString)
					{
						// Connection strings are stored where they are read from, keyed "section.name".
						newConnectionStrings[sectionName + "." + setting.Name] = value.PropertyValue as string ?? string.Empty;
					}
					else if (isUserScoped)
					{
						newUserSettings[setting.Name] = serializedValue;
					}
					else
					{
						newSettings[setting.Name] = serializedValue;
					}
					// Clearing dirty keeps a later Save from writing the same value again.
					value.IsDirty = false;
				}
			}

			if (newSettings.Count > 0)
			{
				WriteSettings(targetConfigFile, sectionName, false, newSettings);
			}
			if (newUserSettings.Count > 0)
			{
				WriteSettings(targetConfigFile, sectionName, true, newUserSettings);
			}
			if (newConnectionStrings.Count > 0)
			{
				WriteConnectionStrings(targetConfigFile, newConnectionStrings);
			}
		}

		private static void WriteConnectionStrings(string configFileName, IDictionary<string, string> newConnectionStrings)
		{
			Configuration config = GetUserConfig(configFileName);
			ConnectionStringSettingsCollection connectionStrings = config.ConnectionStrings.ConnectionStrings;
			foreach (var pair in newConnectionStrings)
			{
				var existing = connectionStrings[pair.Key];
				if (existing == null)
				{
					connectionStrings.Add(new ConnectionStringSettings(pair.Key, pair.Value));
				}
				else
				{
					existing.ConnectionString = pair.Value;
				}
			}
			config.Save();
		}

		private static bool IsUserSetting(SettingsProperty setting)
		{
			return setting.Attributes[typeof(UserScopedSettingAttribute)] is UserScopedSettingAttribute;
		}

		private XmlNode SerializeToXmlElement(SettingsProperty setting, SettingsPropertyValue value)
		{
			var document = new XmlDocument();
			XmlElement result = document.CreateElement("value");

			string valueString = value.SerializedValue as string;
			if (valueString == null && setting.SerializeAs == SettingsSerializeAs.Binary)
			{
				var array = value.SerializedValue as byte[];
				if (array != null)
				{
					valueString = Convert.ToBase64String(array);
				}
			}
			if (valueString == null)
			{
				valueString = string.Empty;
			}
			if (setting.SerializeAs == SettingsSerializeAs.String)
			{
				// String values are escaped so text such as "a<b" is stored as text instead of
				// being parsed as markup by InnerXml.
				valueString = Escaper.Escape(valueString);
			}
			result.InnerXml = valueString;

			// workaround for value elements deserialization issue. Default XmlSerializer ignores XmlDeclaration completly.
			// Further deserialization splits this node into '<?xml version="1.0" encoding="utf-16" ?>' like XML sting and
			// name of the first tag itself. 
			// This results in splitted settings byte values which have clear string representation and XML serialization binary representation of each value
			XmlNode declaration = null;
			// An XML declaration inside the value element would be stored in the file and break
			// the value on the next read, so it is removed.
			foreach (XmlNode child in result.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.XmlDeclaration)
				{
					declaration = child;
					break;
				}
			}
			if (declaration != null)
			{
				result.RemoveChild(declaration);
			}

			return result;
		}

		/// <summary>
		/// Gets group name in config file of application settings for the current application.
		/// </summary>
		private static string GetSectionName(SettingsContext context)
		{
			// The group name comes from EnsureInit; an optional SettingsKey is appended as
			// "group.key".
			string groupName = (string)context["GroupName"] ?? throw new NullReferenceException("SettingsContext did not have a GroupName!");
			string key = (string)context["SettingsKey"];
			if (!string.IsNullOrEmpty(key))
			{
				groupName += "." + key;
			}
			// EncodeLocalName seems is not useful as well as EncodeName method. They can't remove leading spaces
			// which are harmfull for xml element node names. We use InnerXml to parse all kinds of xml settings
			// no mater of any native xml restrictions. This adds additional security level
			// because no external xml element node name can be parsed directly and avoid incorrect xml document
			// parsing to happen. For further reference look at:
			// https://stackoverflow.com/questions/3755260/what-are-valid-values-for-the-id-attribute-in-html/3755343#3755343
			return XmlConvert.EncodeLocalName(groupName);
		}

		private static ConnectionStringSettingsCollection ReadConnectionStringsFromFile(string path)
		{
			var map = new ExeConfigurationFileMap
			{
				ExeConfigFilename = path
			};
			var level = ConfigurationUserLevel.None;
			return ConfigurationManager.OpenMappedExeConfiguration(map, level).ConnectionStrings.ConnectionStrings;
		}

		/// <summary>
		/// This method reads only established section of specified config file. User scoped options are skipped by default
		/// </summary>
		private SettingsPropertyValueCollection GetSettingValuesFromFile(string configFileName, string fallbackFilePath, string sectionName, bool userScoped, SettingsPropertyCollection properties)
		{
			SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();

			IReadOnlyDictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)> settings = ReadSettingsFromFile(configFileName, sectionName, userScoped);
			IReadOnlyDictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)> fallbackSettings = ReadSettingsFromFile(fallbackFilePath, sectionName, userScoped);

			foreach (SettingsProperty setting in properties)
			{
				string name = setting.Name;
				var value = new SettingsPropertyValue(setting);
				// The target file takes precedence over the fallback file per setting name. A
				// setting found in neither is left out so the caller applies its default.
				if (settings.TryGetValue(name, out var settingsFromProviderFile) ||
					fallbackSettings.TryGetValue(name, out settingsFromProviderFile))
				{
					string xmlString = settingsFromProviderFile.ValueXml.InnerXml;
					if (settingsFromProviderFile.SerializeAs == SettingsSerializeAs.String)
					{
						xmlString = Escaper.Unescape(xmlString);
					}
					// We don't perform any additional deserialization, all of them are done in SettingsPropertyValue class ...
					// Follow the source: http://referencesource.microsoft.com/System.configuration/System/Configuration/SettingsPropertyValue.cs.html#405c0deb138e7caf
					value.SerializedValue = xmlString;
					// Marked dirty only while in this working collection; the merged value
					// returned to callers is reset to clean.
					value.IsDirty = Type.GetType("Mono.Runtime") == null;
					values.Add(value);
				}
			}

			return values;
		}

		/// <summary>
		/// A missing file or section yields an empty dictionary, not an error.
		/// </summary>
		private static IReadOnlyDictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)> ReadSettingsFromFile(string configFileName, string sectionName, bool isUserScoped)
		{
			var result = new Dictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)>();
			string groupPrefix = isUserScoped ? UserSettingsGroupPrefix : ApplicationSettingsGroupPrefix;

			var map = new ExeConfigurationFileMap
			{
				ExeConfigFilename = configFileName
			};
			var level = ConfigurationUserLevel.None;

			if (ConfigurationManager.OpenMappedExeConfiguration(map, level).GetSection(groupPrefix + sectionName) is ClientSettingsSection section)
			{
				Trace.TraceInformation($"Reading settings from file: {configFileName}, settings found: {section.Settings.Count}.");
				foreach (SettingElement setting in section.Settings)
				{
					result[setting.Name] = (
						SerializeAs: setting.SerializeAs,
						ValueXml: setting.Value.ValueXml
					);
				}
			}

			return result;
		}

		/// <summary>
		/// Writes user scoped options to specified config file
		/// </summary>
		private static void WriteSettings(string configFileName, string sectionName, bool userScoped, IDictionary<string, (SettingsSerializeAs SerializeAs, XmlNode ValueXml)> newSettings)
		{
			// Opens and saves the whole file on each call, so application and user scopes are two
			// separate saves.
			Configuration config = GetUserConfig(configFileName);
			var section = GetConfigSection(config, sectionName, userScoped, true);

			// If section groups were not declared it's possible to throw an exception here
			if (section == null)
			{
				throw new ConfigurationErrorsException("SettingsSaveFailedNoSection");
			}
			SettingElementCollection settings = section.Settings;

			Trace.TraceInformation("Writing setting to file: " + configFileName);

			foreach (var pair in newSettings)
			{
				var setting = settings.Get(pair.Key);
				if (setting == null)
				{
					setting = new SettingElement()
					{
						Name = pair.Key
					};
					settings.Add(setting);
				}
				setting.SerializeAs = pair.Value.SerializeAs;
				setting.Value.ValueXml = pair.Value.ValueXml;
			}

			try
			{
				config.Save();
			}
			catch (ConfigurationErrorsException ex)
			{
				throw new ConfigurationErrorsException("Save Settings is failed: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Retrieves specified section from the application config file.
		/// </summary>
		/// <remarks>
		/// If the specified section doesn't exists and <paramref name="declare"/> is
		/// <c>true</c> the specified section will be declared and dynamically loaded.
		/// </remarks>
		private static ClientSettingsSection GetConfigSection(Configuration config, string sectionName, bool userScoped, bool declare)
		{
			string groupPrefix = userScoped ? UserSettingsGroupPrefix : ApplicationSettingsGroupPrefix;
			string fullSectionName = groupPrefix + sectionName;

			if (config == null)
			{
				return null;
			}

			var section = config.GetSection(fullSectionName) as ClientSettingsSection;
			if (section == null && declare)
			{
				section = DeclareSection(config, userScoped, sectionName);
			}

			return section;
		}

		// Declaring a section as part of a group via the
		// configuration API: http://kb.palisade.com/default.asp?SEC=443869DE91654C91A69419CDCAB8DB94&DE=A2AD24975E684D94BA41822A71559284
		private static ClientSettingsSection DeclareSection(Configuration config, bool userScoped, string sectionName)
		{
			string groupName = userScoped ? UserSettingsGroupName : ApplicationSettingsGroupName;

			var group = config.GetSectionGroup(groupName);
			if (group == null)
			{
				group = userScoped ? (ConfigurationSectionGroup) new UserSettingsGroup() : new ApplicationSettingsGroup();
				config.SectionGroups.Add(groupName, group);
			}

			if (group.Sections[sectionName] != null)
			{
				return group.Sections[sectionName] as ClientSettingsSection;
			}

			var section = new ClientSettingsSection();

			// Allowed at every level, so user values can be written to this section as well.
			section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
			section.SectionInformation.RequirePermission = false;
			group.Sections.Add(sectionName, section);

			return section;
		}

		/// <summary>
		/// User scoped options are stored in the currently running .config file.
		/// </summary>
		private static Configuration GetUserConfig(string configFilepath)
		{
			return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap
			{
				ExeConfigFilename = configFilepath
			}, ConfigurationUserLevel.None);
		}

		#endregion Provider specific implementation

		private static class ConfigurationContextPropertyNames
		{
			public const string TargetConfigFilePath = "PluginSettingsProvider.TargetConfigFilePath";
			public const string BaseConfigFilePath = "PluginSettingsProvider.BaseConfigFilePath";
		}
	}

	internal static class SettingsContextExtensions
	{
		internal static string GetAsString(this SettingsContext context, object key)
		{
			return (string) context[key] ?? throw new ConfigurationErrorsException($"Configuration context property '{key}' is not set");
		}
	}

	#endregion Dynamic routed settings provider
}
