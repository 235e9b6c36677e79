using Newtonsoft.Json.Linq;
using NJsonSchema;

namespace Brarovo.Front.ConfigManagement
{
	/// <summary>
	/// Primary interface that allows host plugin to transfer passed configuration to the target user.
	/// </summary>
	internal interface IPluginConfigurationProvider
	{
		/// <summary>
		/// Contract the host uses to read, validate, write and detect changes in one plugin's
		/// settings.
		/// </summary>
		JsonSchema GetSchema();
		JObject GetConfiguration();
		/// <summary>
		/// True only when something was changed and saved.
		/// </summary>
		bool Apply(JObject configuration);
		string GetFingerprint();
	}
}
