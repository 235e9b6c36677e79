using System;
using System.IO;
using NJsonSchema;
using Brarovo.Front.Api.Updater;

namespace Brarovo.Front.ConfigManagement.ConfigurationFormat.AppConfig
{
	// ReSharper disable once ClassNeverInstantiated.Global
	// ReSharper disable once HollowTypeName
	internal class AppConfigConfigurationProviderFactory : IPluginConfigurationProviderFactory
	{
		/// <summary>
		/// Cache of the plugin configuration schema.
		/// </summary>
		public JsonSchema Schema { get; set; }

		/// <summary>
		/// Creates <see cref="IPluginConfigurationProvider"/> in accordance with given <see cref="PluginDeploymentInfo"/>.
		/// </summary>
		/// <param name="info">
		/// Plugin deployment info.
		/// </param>
		public IPluginConfigurationProvider CreateProvider(PluginDeploymentInfo info)
		{
			if (info == null)
			{
				throw new ArgumentNullException(nameof(info));
			}

			if (!ConfigureFrom(info))
			{
				return null;
			}

			// The standard config file sits next to the assembly and is named after it with
			// ".config" appended.
			var sourceFile = info.FilePath + ".config";
			// Its copy goes into the configs folder under the same file name.
			var destinationFile = Path.Combine(info.ConfigsFolderPath, Path.GetFileName(sourceFile));

			return new PluginAppConfigProvider(Schema, destinationFile, sourceFile);
		}

		private bool ConfigureFrom(PluginDeploymentInfo info)
		{
			// The schema is loaded once and reused for later plugins; a failed load is retried on
			// the next call.
			if (Schema == null &&
				AppConfigSchemaLoader.TryLoad(info, out var schema))
			{
				Schema = schema;
			}

			return Schema != null;
		}
	}
}
