using Brarovo.Front.Api.Updater;

namespace Brarovo.Front.ConfigManagement
{
	/// <summary>
	/// Factory interface for configuration providers. (GOF)
	/// </summary>
	internal interface IPluginConfigurationProviderFactory
	{
		/// <summary>
		/// Creates the provider for one deployed plugin.
		/// </summary>
		IPluginConfigurationProvider CreateProvider(PluginDeploymentInfo info);
	}
}
