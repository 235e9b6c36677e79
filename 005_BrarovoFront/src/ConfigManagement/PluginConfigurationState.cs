namespace Brarovo.Front.ConfigManagement
{
	/// <summary>
	/// Defines plugin configuration manager's response
	/// </summary>
	public enum PluginConfigurationState
	{
		/// <summary>
		/// Negative for failure; the other values are zero or above in declaration order.
		/// </summary>
		Error = -1,
		SuccessNotChanged,
		SuccessPendingRestart,
		SuccessForceRestart,
		PendingEngineUpdate,
		PendingPluginUpdate
	}
}
