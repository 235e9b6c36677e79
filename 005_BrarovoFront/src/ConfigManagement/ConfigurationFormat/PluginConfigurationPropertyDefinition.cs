/*
 * Turns one field or property of a plugin settings type into a serializable description: its name,
 * type name, per-culture display strings and its configuration attributes. The constructor keeps
 * only the type names and arguments of attributes from two namespaces. Attributes turns them back
 * into live instances on first use. Display strings come from resources named after the declaring
 * type, and a static per-type cache spares later members the scan over all cultures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat
{
// ReSharper disable once ClassNeverInstantiated.Global
	[Serializable]
	// ReSharper disable once UnusedType.Global
	public class PluginConfigurationPropertyDefinition
	{
		private static readonly string[] PossibleNs = new[] {"System.Configuration", "System.ComponentModel.DataAnnotations"};

		/// <summary>
		/// Shared by all instances and keyed by assembly-qualified type name, so the scan over
		/// every culture's resource set runs once per declaring type.
		/// </summary>
		[NonSerialized]
		private static readonly Dictionary<string, (ResourceManager, List<(CultureInfo info, ResourceSet res)>)> RmCache = new Dictionary<string, (ResourceManager, List<(CultureInfo info, ResourceSet res)>)>();

		[NonSerialized]
		private Attribute[] attributes;

		private IList<(string attrType, IList<CustomAttributeTypedArgument> constructorArgs, IList<CustomAttributeNamedArgument> namedArgs)> metadata;

		[Serializable]
		public class LocalizationData
		{
			public string Name { get; set; }
			public string Description { get; set; }
		}

		public PluginConfigurationPropertyDefinition(MemberInfo info, IEnumerable<CustomAttributeData> attrs)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			var propertyInfo = info as PropertyInfo;
			var fieldInfo = info as FieldInfo;
			if (propertyInfo == null && fieldInfo == null)
			{
				throw new ArgumentException(nameof(info));
			}

			var type = propertyInfo?.PropertyType ?? fieldInfo.FieldType;

			Name = info.Name;
			Type = type.ToString();

			metadata = attrs.Where(data => PossibleNs.Contains(data.AttributeType.Namespace)).Select(data => (data.AttributeType.AssemblyQualifiedName, data.ConstructorArguments, data.NamedArguments)).ToList();
			Display = GetLocalization(Name, info.ReflectedType);
		}

		public string Name { get; }
		public string Type { get; }

		public IReadOnlyDictionary<CultureInfo, LocalizationData> Display { get; }

		/// <summary>
		/// Built lazily from metadata because the attributes field is not serialized; types that
		/// fail to resolve are dropped, so the array can be shorter than metadata.
		/// </summary>
		public Attribute[] Attributes => attributes ?? (attributes = metadata.Select(entry => CreateAttribute(entry.attrType, entry.constructorArgs, entry.namedArgs)).Where(attribute => attribute != null).ToArray());

		public T Get<T>() where T : Attribute => Attributes.OfType<T>().FirstOrDefault();

		public bool Has<T>() where T : Attribute => Get<T>() != null;

		private static IReadOnlyDictionary<CultureInfo, LocalizationData> GetLocalization(string name, Type t)
		{
			if (t == null)
			{
				return new Dictionary<CultureInfo, LocalizationData>();
			}

			if (!RmCache.TryGetValue(t.AssemblyQualifiedName, out var data))
			{
				// Resources are looked up under the type's full name in its own assembly; for a
				// property Port the keys read are Port.DisplayName and Port.Description.
				var rm = new ResourceManager(t.FullName ?? "", t.Assembly);

				// GetResourceSet is told not to fall back to parent cultures, so only cultures
				// that have their own resources survive the null filter.
				var allResourcesSets = CultureInfo.GetCultures(CultureTypes.AllCultures)
												  .Select(info => (info: info, res: rm.GetResourceSet(info, true, false)))
												  .Where(pair => pair.res != null)
												  .ToList();

				RmCache[t.AssemblyQualifiedName] = (rm, allResourcesSets);

				return allResourcesSets
					.ToDictionary(
						entry => entry.info,
						entry => new LocalizationData
						{
							Name = entry.res.GetString(name + ".DisplayName"),
							Description = entry.res.GetString(name + ".Description")
						});
			}

			return data.Item2.ToDictionary(entry => entry.info, entry => new LocalizationData {Name = entry.res.GetString(name + ".DisplayName"), Description = entry.res.GetString(name + ".Description")});
		}

		private static Attribute CreateAttribute(string typeName, IEnumerable<CustomAttributeTypedArgument> constructorArgs, IEnumerable<CustomAttributeNamedArgument> memberArgs)
		{
			var type = System.Type.GetType(typeName);

			if (type == null)
			{
				Trace.TraceWarning($"Attribute type '{typeName} couldn't be resolved...'");
				return null;
			}

			// Enum arguments come from the attribute data as underlying numbers, so Enum.ToObject
			// converts them back and the constructor signature matches.
			var attr = (Attribute) Activator.CreateInstance(type, constructorArgs.Select(arg => arg.ArgumentType.IsEnum ? Enum.ToObject(arg.ArgumentType, arg.Value) : arg.Value).ToArray());
			foreach (var namedArg in memberArgs)
			{
				// Only named arguments that are properties are applied; a named field finds no
				// property and is ignored.
				type.GetProperty(namedArg.MemberName)?.SetValue(attr, namedArg.TypedValue.Value);
			}

			return attr;
		}
	}
}
