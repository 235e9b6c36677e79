/*
 * Reads the element shape of plugin XML config files and builds a configuration provider from
 * settings found by running MetadataLoader in a sandbox. SimpleConfigFileStructure records a
 * file's root name and distinct child element names, which MetadataLoader matches against types in
 * the plugin assembly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using NJsonSchema;
using Brarovo.Front.Api.Updater;
using Brarovo.MetadataLoader.SandBox;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.XmlSerialization
{
	public partial class PluginXmlFileConfigPropertiesProvider : IPluginConfigurationProvider
	{

		[System.Serializable]
		public class SimpleConfigFileStructure
		{
			public string Root { get; private set; }
			public string[] Elements { get; private set; }

			private SimpleConfigFileStructure()
			{
			}

			/// <summary>
			/// Any failure to load or read the file, such as non-XML content, gives null instead of
			/// an exception.
			/// </summary>
			public static SimpleConfigFileStructure FromFile(string path)
			{
				try
				{
					var doc = new XmlDocument();
					doc.Load(path);
					return new SimpleConfigFileStructure
					{
						Root = doc.DocumentElement.LocalName,
						Elements = doc.DocumentElement.ChildNodes.Cast<XmlNode>()
									  .Where(node => node.NodeType == XmlNodeType.Element)
									  .Select(node => node.LocalName)
									  .Distinct()
									  .ToArray()
					};
				}
				catch
				{
					return null;
				}
			}
		}

		private FileInfo file;
		private IDictionary<string, PluginConfigurationPropertyDefinition> properties;

		private PluginXmlFileConfigPropertiesProvider(FileInfo file, System.Collections.Generic.IEnumerable<PluginConfigurationPropertyDefinition> properties)
		{
			this.file = file;
			// ToDictionary throws on duplicate names; the settings LoadInfo returns already keep
			// one definition per name.
			this.properties = properties.ToDictionary(p => p.Name);
		}

		public JsonSchema GetSchema() => null;

		internal static IPluginConfigurationProvider Create(PluginDeploymentInfo info)
		{
			if (!Directory.Exists(info.ConfigsFolderPath))
			{
				return null;
			}

			// Folder and plugin path travel as a JSON context, and the call blocks until the
			// sandboxed scan ends; a result of any other type counts as none.
			var res = SandboxRunner.ExecuteMetadataLoaderAsync<MetadataLoader>(MetadataLoader.Context.GetSerializedContext(info.ConfigsFolderPath, info.FilePath)).GetAwaiter().GetResult() as SerializedXmlSettingsMetadata;
			return res?.Settings == null
					   ? null
					   : new PluginXmlFileConfigPropertiesProvider(new FileInfo(info.FilePath), res.Settings);
		}
	}
}
