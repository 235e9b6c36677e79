/*
 * Finds the settings types in a plugin assembly whose XML shape matches a config file in a folder,
 * and returns their members as property definitions. LoadInfo decodes a JSON context holding the
 * folder and assembly path, reads each file's root and child element names, and passes a matching
 * function to FindTypeInAssembly. That method loads the assembly for reflection only and runs the
 * function on each non-abstract, non-interface type. For that reason attributes are read through
 * CustomAttributeData and compared by full type name. The first file with any match supplies the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Brarovo.MetadataLoader.SandBox;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.XmlSerialization
{
	public sealed class MetadataLoader: ITypeInfoLoader
	{
		public sealed class Context
		{
			public string ConfigDir { get; set; }

			public string AssemblyPath { get; set; }

			public static string GetSerializedContext(string configDir, string assemblyPath) =>
				JsonConvert.SerializeObject(
					new Context
					{
						ConfigDir = configDir,
						AssemblyPath = assemblyPath
					});

			public static Context FromSerialized(string data) => JsonConvert.DeserializeObject<Context>(data);
		}

		public CollectedMetadata LoadInfo(string context)
		{
			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			var ctx = Context.FromSerialized(context);

			var di = new DirectoryInfo(ctx.ConfigDir);
			if (!di.Exists)
			{
				return null;
			}

			foreach (var fileInfo in di.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
			{
				// Files that don't load as XML give null and are skipped.
				var siFile = PluginXmlFileConfigPropertiesProvider.SimpleConfigFileStructure.FromFile(fileInfo.FullName);
				if (siFile == null)
				{
					continue;
				}

				var lastErrors = new List<Exception>();
				var matchedTypes = FindTypeInAssembly(ctx.AssemblyPath, siFile, (Type t, PluginXmlFileConfigPropertiesProvider.SimpleConfigFileStructure si) =>
					{
						var rootAttribute = t.GetCustomAttributesData().FirstOrDefault(d => d.AttributeType.FullName == typeof(XmlRootAttribute).FullName);
						// The root name comes from XmlRoot's first constructor argument, then its
						// ElementName named argument, then the class name; the comparison with the
						// file root ignores case.
						var rootName = rootAttribute?.ConstructorArguments.FirstOrDefault().Value as string
									   ?? rootAttribute?.NamedArguments.FirstOrDefault(arg => arg.MemberName == "ElementName").TypedValue.Value as string
									   ?? t.Name;

						if (!string.Equals(si.Root, rootName, StringComparison.OrdinalIgnoreCase))
						{
							return null;
						}

						var members = t.GetMembers(BindingFlags.Public | BindingFlags.Instance)
									   .Select(
											p =>
												{
													// Only fields and properties count; other members
													// yield a null entry that the Where below removes.
													if ((p.MemberType & (MemberTypes.Field | MemberTypes.Property)) == 0)
													{
														return (member: (MemberInfo) null, elementName: (string) null);
													}

													string elementName = null;
													foreach (var data in p.GetCustomAttributesData())
													{
														if (data.AttributeType.FullName == typeof(XmlIgnoreAttribute).FullName)
														{
															return (null, null);
														}

														if (data.AttributeType.FullName == typeof(XmlElementAttribute).FullName)
														{
															// A string first constructor argument names the
															// element; otherwise ElementName is used, and if
															// that is absent too the member name applies below.
															if (data.ConstructorArguments.FirstOrDefault().ArgumentType == typeof(string))
															{
																elementName = data.ConstructorArguments.FirstOrDefault().Value as string;
																break;
															}

															elementName = data.NamedArguments
																			  .FirstOrDefault(arg => arg.MemberName == "ElementName")
																			  .TypedValue.Value as string;
															break;
														}
														else if (data.AttributeType.FullName == typeof(XmlArrayAttribute).FullName)
														{
															if (data.ConstructorArguments.FirstOrDefault().ArgumentType == typeof(string))
															{
																elementName = data.ConstructorArguments.FirstOrDefault().Value as string;
																break;
															}

															elementName = data.NamedArguments
																			  .FirstOrDefault(arg => arg.MemberName == "ElementName")
																			  .TypedValue.Value as string;
															break;
														}
													}

													return (member: p, elementName: elementName ?? p.Name);
												})
									   .Where(itm => itm.member != null);

						var nameSet = members.Select(itm => itm.elementName).ToHashSet();
						// Every child element in the file must map to a member, but the type may
						// have more; elements Host and Port match a type with Host, Port and
						// Timeout.
						if (!nameSet.IsSupersetOf(si.Elements))
						{
							return null;
						}

						return members
							   .Select(
								   itm => new PluginConfigurationPropertyDefinition(itm.member, itm.member.GetCustomAttributesData()))
							   .ToArray();
					}, lastErrors);

				// Settings from all matching types are merged into one array, one setting a name.
				if (matchedTypes.Count > 0)
				{
					// Returning here ends the scan, so later files in the folder are not examined.
					return new SerializedXmlSettingsMetadata
					{
						Settings = matchedTypes.SelectMany(o => o).GroupBy(o => o.Name).Select(g => g.First()).ToArray()
					};
				}
			}

			return null;
		}

		private readonly HashSet<string> knownTypeFullNamesToExcludeFromSearch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// ClassSemanticsMask covers the interface flag, so abstract types and interfaces are
		/// skipped.
		/// </summary>
		private readonly TypeAttributes typesToSkipAttrs = TypeAttributes.Abstract | TypeAttributes.ClassSemanticsMask;


		public IReadOnlyCollection<TResult> FindTypeInAssembly<TContext, TResult>(string assemblyPath, TContext state, Func<Type, TContext, TResult> tryMatchFunc, ICollection<Exception> lastErrors)
		{
			HashSet<TResult> result = new HashSet<TResult>();
			try
			{
				// A reflection-only load lets types be inspected without running their code, which
				// is why the matcher reads CustomAttributeData rather than attribute instances.
				var assembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					// When some types fail to load, the exception still carries the array, with
					// null in place of each failed type; the filter below removes those entries.
					types = ex.Types;
				}

				// Results equal to default, such as a null from the matcher, are left out.
				result.UnionWith(types
								. Where(candidateType => candidateType != null 
														 && (typesToSkipAttrs & candidateType.Attributes) == 0 
														 && !knownTypeFullNamesToExcludeFromSearch.Contains(candidateType.FullName))
								.Select(t => SafeCall(t, state, tryMatchFunc))
								.Where(match => !EqualityComparer<TResult>.Default.Equals(match, default)));
				return result;
			}
			catch (Exception ex)
			{
				// Any other failure, including one the matcher throws, is recorded, and whatever
				// was gathered before it is returned.
				lastErrors.Add(ex);
				return result;
			}
		}

		private static TResult SafeCall<TContext, TResult>(Type type, TContext context, Func<Type, TContext, TResult> process)
		{
			try
			{
				// Only FileLoadException is absorbed here, turning that type into no match; other
				// exceptions reach the caller's catch.
				return process(type, context);
			}
			catch (FileLoadException)
			{
				return default;
			}
		}
	}
}
