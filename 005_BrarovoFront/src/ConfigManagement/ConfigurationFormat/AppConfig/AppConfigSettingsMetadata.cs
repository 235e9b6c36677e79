/*
 * Collects setting property definitions for one type in a plugin assembly and returns them as
 * AppConfigSettingsMetadata. The type and assembly path arrive as a JSON-serialized Context, which
 * GetSerializedContext produces and LoadInfo reads back. Attributes for each public property are
 * merged with those on the matching member of the type named by the type's MetadataTypeAttribute.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Brarovo.Front.ConfigManagement.Common;
using Brarovo.MetadataLoader.SandBox;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig
{
    public sealed class MetadataLoader : ITypeInfoLoader
    {
        public CollectedMetadata LoadInfo(string context)
        {
            if (context == null)
                throw new System.ArgumentNullException(nameof(context));

            // Throws if the path is missing, and throws TypeLoadException if the type is absent.
            var deserializedContext = Context.FromSerialized(context);

            System.Diagnostics.Trace.TraceInformation("Loading metadata for type: " + deserializedContext.TypeName + ", " + deserializedContext.AssemblyPath);

            var target = Assembly.LoadFrom(deserializedContext.AssemblyPath);

            var type = target.GetType(deserializedContext.TypeName);
            if (type == null)
                throw new System.TypeLoadException("Couldn't load type '" + deserializedContext.TypeName + "' from '" + deserializedContext.AssemblyPath + "'.");
            // DeclaredOnly leaves out properties inherited from base classes.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

            // The first constructor argument of MetadataTypeAttribute is the companion type
            // holding the extra attributes.
            var metadata = type.GetCustomAttributesData().FirstOrDefault(data
                    => data.AttributeType == typeof(System.ComponentModel.DataAnnotations.MetadataTypeAttribute))
                ?.ConstructorArguments[0].Value;

            // Falls back to object, which declares no public instance fields or properties, so the
            // lookup below ends up empty.
            var metadataType = metadata as System.Type ?? typeof(object);

            var extensionProps = metadataType.GetMembers(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance)
                .Where(info => info.MemberType == MemberTypes.Field || info.MemberType == MemberTypes.Property).ToDictionary(info => info.Name, info => info.CustomAttributes);

            // Members are matched by name. A property with no matching member keeps only its own
            // attributes.
            var settings = properties.Select(p =>
                new PluginConfigurationPropertyDefinition(p,
                    p.CustomAttributes.Union(
                        extensionProps.TryGetValue(p.Name, out var value)
                    ? value
                    : System.Linq.Enumerable.Empty<CustomAttributeData>()))).ToArray();

            return new AppConfigSettingsMetadata
            {
                Settings = settings
            };
        }

        public sealed class Context
        {
            public string TypeName { get; set; }
            public string AssemblyPath { get; set; }

            /// <summary>
            /// Produces the string that LoadInfo expects as its context argument.
            /// </summary>
            public static string GetSerializedContext(string typeName, string assemblyPath)
            {
                return JsonConvert.SerializeObject(
                    new Context
                    {
                        TypeName = typeName,
                        AssemblyPath = assemblyPath
                    });
            }

            public static Context FromSerialized(string data)
            {
                return JsonConvert.DeserializeObject<Context>(data);
            }
        }
    }

    [System.Serializable]
    public sealed class AppConfigSettingsMetadata : CollectedMetadata
    {
        public PluginConfigurationPropertyDefinition[] Settings { get; set; }
    }
}
