/*
 * Serves the restaurant configuration: a GET on the base path api/v1/configuration returns what
 * ConfigurationControllerV1 builds.
 */
using System;
using WaiterServer.Application.WebApi.Modules;

namespace WaiterServer.Application.WebApi.V1.Configuration
{
	public class ConfigurationModuleV1 : SecureNancyModule<ConfigurationControllerV1>
	{
		public ConfigurationModuleV1(IServiceProvider services)
			: base(services, "api/v1/configuration")
		{
			Get[string.Empty, true] = (p, ct) => HandleRequest(x => x.GetRestaurantConfiguration());
		}
	}
}
