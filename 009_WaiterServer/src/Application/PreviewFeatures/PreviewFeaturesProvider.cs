/*
 * Registers IPreviewFeatures as transient and picks the implementation from the front version each
 * time it is resolved.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using WaiterServer.Application.PreviewFeatures.V9PreviewActions.V9Preview4Actions;
using WaiterServer.Application.PreviewFeatures.V9PreviewActions.V9Preview7Actions;
using WaiterServer.Infrastructure;

namespace WaiterServer.Application.PreviewFeatures
{
	public static class PreviewFeaturesProvider
	{
		public static IServiceCollection AddPreviewFeatures(this IServiceCollection services)
		{
			return services.AddTransient<IPreviewFeatures>(CreateFeatureService);
		}

		private static IPreviewFeatures CreateFeatureService(IServiceProvider serviceProvider)
		{
			if (IsSupportPreviewV4())
			{
				return new V9Preview4Actions();
			}
			return new V9Preview7Actions();
		}

		private static bool IsSupportPreviewV4()
		{
			// Only versions from 9.1 up to but not including 9.4 count. For example, 9.3 gets
			// V9Preview4Actions, while 9.4 or 8.x gets V9Preview7Actions.
			return PluginInfo.FrontVersion >= new Version(9, 1) &&
				PluginInfo.FrontVersion < new Version(9, 4);
		}
	}
}
