/*
 * Carries the setting definitions that MetadataLoader found back from the sandboxed scan to its
 * caller.
 */
using System;
using Brarovo.MetadataLoader.SandBox;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.XmlSerialization
{
	[Serializable]
	public sealed class SerializedXmlSettingsMetadata : CollectedMetadata
	{
		public PluginConfigurationPropertyDefinition[] Settings { get; set; }
	}
}
